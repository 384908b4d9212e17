/*
 * Creates the per-user folder under the roaming application data directory, prepares logging and
 * network settings before any request, then logs each exception the UI dispatcher reports
 * unhandled.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace QuasaVik.Prestarter
{
    public partial class App : Application
    {
        public static string BasePath { get; private set; }

        public App()
        {
            BasePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "QuasaVik");

            // Failures are ignored here, and Logger.Write then silently skips each line it cannot
            // append.
            try { Directory.CreateDirectory(BasePath); } catch { }

            // Журнал и сеть должны быть готовы до первого же запроса.
            Logger.Init(BasePath);
            NetworkBootstrap.Configure();

            DispatcherUnhandledException += (_, e) =>
            {
                Logger.Write("Необработанное исключение: " + Logger.Describe(e.Exception));
            };
        }
    }
}
