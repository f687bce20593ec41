/*
 * Boots the WPF app: Velopack hooks run first, then an elevation check gates creating and running
 * App on this STA thread.
 */
using System;
using Velopack;
using KatipBrowser.Helpers;

namespace KatipBrowser
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            // Install/Update/Uninstall bookkeeping must run before the app boots.
            VelopackApp.Build().Run();

            // A false result ends Main here, before any App instance exists.
            if (!AdministratorStartup.EnsureElevated(args))
            {
                return;
            }

            var app = new App();
            app.InitializeComponent();
            app.Run();
        }
    }
}
