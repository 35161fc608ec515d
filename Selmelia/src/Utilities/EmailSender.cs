using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Sends diagnostic reports and support messages, and offers the shared translate helper.
    /// Stand-in for the mail relay: no relay is configured in this source tree, so every send
    /// answers "not sent" with the manual text, and callers keep the report in the local
    /// diagnostic queue.
    /// </summary>
    public static class EmailSender
    {
        /// <summary>
        /// Translates the key and formats it only when arguments are given, so literal braces in
        /// a translation are safe without arguments.
        /// </summary>
        public static string T(string key, params object[] args)
        {
            string text = LocalizationManager.Instance.Translate(key);
            if (args == null || args.Length == 0)
            {
                return text;
            }

            try
            {
                return string.Format(text, args);
            }
            catch (FormatException)
            {
                return text;
            }
        }

        public static string GetManualUpdateFailureMessage()
        {
            return T("The message could not be sent. Please make sure you are using the latest version of Selmelia, or contact support by email.");
        }

        public static Task<(bool Success, string Message)> SendDiagnosticEnvelopeAsync(
            DiagnosticEnvelope envelope,
            List<string> attachments)
        {
            return Task.FromResult((false, GetManualUpdateFailureMessage()));
        }
    }
}
