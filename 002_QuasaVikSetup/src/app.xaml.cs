/*
 * Chooses the setup mode from the command line, with --uninstall-run taking precedence over
 * --uninstall and install as the default. It logs unhandled UI-thread exceptions and opens
 * MainWindow with the mode, target folder and purge flag.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace QuasaVik.Setup
{
	public partial class App : Application
	{
		protected override void OnStartup(StartupEventArgs e)
		{
			base.OnStartup(e);

			var mode = SetupMode.Install;
			string targetDir = null;
			bool purge = false;

			if (Array.Exists(e.Args, a => String.Equals(a, "--uninstall-run", StringComparison.OrdinalIgnoreCase)))
			{
				mode = SetupMode.UninstallRun;
				// Falls back to InstallDir when --target is absent or has no value after it.
				targetDir = ValueOf(e.Args, "--target") ?? Installer.InstallDir;
				purge = Array.Exists(e.Args, a => String.Equals(a, "--purge", StringComparison.OrdinalIgnoreCase));
			}
			else if (Array.Exists(e.Args, a => String.Equals(a, "--uninstall", StringComparison.OrdinalIgnoreCase)))
			{
				mode = SetupMode.UninstallConfirm;
			}

			// The handler only logs and does not mark the exception handled.
			DispatcherUnhandledException += (s, args) =>
			{
				Installer.Log("Необработанное исключение: " + Installer.Describe(args.Exception));
			};

			new MainWindow(mode, targetDir, purge).Show();
		}

		private static string ValueOf(string[] args, string name)
		{
			// The loop stops before the last argument, so a trailing name has no value and returns
			// null.
			for (int i = 0; i < args.Length - 1; i++)
				if (String.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
					return args[i + 1];
			return null;
		}
	}
}
