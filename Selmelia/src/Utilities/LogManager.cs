using System.Diagnostics;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Diagnostic log for the services: messages go to the debug trace.
    /// </summary>
    public static class LogManager
    {
        public static void Log(string message)
        {
            Debug.WriteLine(message);
        }
    }

    /// <summary>
    /// Log helpers; the retry orchestrator imports this type under an alias.
    /// </summary>
    public static class LogUtilities
    {
    }
}
