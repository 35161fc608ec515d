/*
 * Chooses how the process runs from its first argument: a console command mode, a context-menu
 * conversion mode, or otherwise the WPF app.
 */
using System;
using System.Windows;
using Selmelia.Utilities;
using Selmelia.CLI;

namespace Selmelia
{
    public static class Program
    {
        /// <summary>
        /// WPF requires the main thread to be single-threaded apartment.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // Only the first argument is checked, and any of three spellings selects console mode.
            if (args.Length > 0 && (args[0] == "--dev-cli" || args[0] == "--cli" || args[0] == "cli"))
            {
                var session = NativeConsole.PrepareForCli();
                try
                {
                    return ReleaseCliHandler.RunAsync(args).GetAwaiter().GetResult();
                }
                finally
                {
                    // Runs even if the command throws, so console setup is always undone.
                    NativeConsole.Cleanup(session);
                }
            }

            if (args.Length > 0 && args[0] == "--contextmenu")
            {
                return ContextMenuConversionRunner.RunAsync(args).GetAwaiter().GetResult();
            }

            var app = new App();
            app.InitializeComponent();
            app.Run();
            return 0;
        }
    }
}
