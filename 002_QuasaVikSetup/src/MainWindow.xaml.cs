/*
 * Runs one setup action in a window whose mode is fixed at construction. In Install mode it shows
 * the shortcut options and waits for the button. In UninstallConfirm mode it asks first, and on
 * "Да" either hands the uninstall to a relaunched copy or uninstalls itself. In UninstallRun mode
 * it uninstalls the given folder as soon as the window loads. Every action goes through Run, which
 * locks the buttons, does the work off the UI thread and then shows the result or the error
 * summary with the log path.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

namespace QuasaVik.Setup
{
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Read by ActionButton_Click to choose between installing and uninstalling; in
		/// UninstallRun the action button is collapsed, so the handler only ever sees Install or
		/// UninstallConfirm.
		/// </summary>
		private readonly SetupMode mode;

		public MainWindow(SetupMode mode, string targetDir, bool purge)
		{
			InitializeComponent();
			this.mode = mode;
			Title = Installer.AppName + " " + Installer.Version;

			switch (mode)
			{
				case SetupMode.Install:
					MessageText.Text = "QuasaVik будет установлен в папку:\n" + Installer.InstallDir;
					InstallOptions.Visibility = Visibility.Visible;
					ActionButton.Content = Installer.IsInstalled ? "Переустановить" : "Установить";
					break;
				case SetupMode.UninstallConfirm:
					MessageText.Text = "Удалить QuasaVik с компьютера?";
					PurgeCheck.Content = "Удалить также настройки и сохранения:\n" + Installer.GameDataDir;
					PurgeCheck.Visibility = Visibility.Visible;
					ActionButton.Content = "Да";
					CloseButton.Content = "Нет";
					break;
				case SetupMode.UninstallRun:
					ActionButton.Visibility = Visibility.Collapsed;
					// Work starts on Loaded, so the window is already shown when Run replaces the
					// text; targetDir and purge are used only by this mode.
					Loaded += async (s, e) => await Run(() => Installer.Uninstall(targetDir, purge), "QuasaVik удалён.");
					break;
			}
		}

		private async void ActionButton_Click(object sender, RoutedEventArgs e)
		{
			if (mode == SetupMode.Install)
			{
				bool desktop = DesktopCheck.IsChecked == true;
				bool startMenu = StartMenuCheck.IsChecked == true;
				await Run(() => Installer.Install(desktop, startMenu), "QuasaVik установлен.");
				return;
			}

			// Из папки установки удаление продолжит копия во временной папке
			bool purge = PurgeCheck.IsChecked == true;
			// Set inside the background lambda and read after the await; if RelaunchFromTemp
			// throws, Run catches the exception and this stays false, so the app does not shut
			// down.
			bool relaunched = false;
			await Run(() =>
			{
				relaunched = Installer.RelaunchFromTemp(Installer.InstallDir, purge);
				if (!relaunched) Installer.Uninstall(Installer.InstallDir, purge);
			}, "QuasaVik удалён.");
			// Exits only after a successful relaunch, leaving the uninstall to the relaunched
			// process.
			if (relaunched) Application.Current.Shutdown();
		}

		private void CloseButton_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		// Работа идёт в фоне, окно при этом не замирает
		private async Task Run(Action work, string doneText)
		{
			ActionButton.IsEnabled = false;
			CloseButton.IsEnabled = false;
			MessageText.Text = "Подождите…";
			try
			{
				// After the await the continuation resumes on the UI thread's context, so the
				// control updates below run there.
				await Task.Run(work);
				MessageText.Text = doneText;
				ActionButton.Visibility = Visibility.Collapsed;
				InstallOptions.Visibility = Visibility.Collapsed;
				PurgeCheck.Visibility = Visibility.Collapsed;
				CloseButton.Content = "Закрыть";
			}
			catch (Exception ex)
			{
				string summary = Installer.Describe(ex);
				Installer.Log("Ошибка: " + summary);
				MessageText.Text = "Не удалось: " + summary + "\n\nПодробности в файле:\n" + Installer.LogPath;
				// Only the action button comes back, so the user can retry with the options still
				// visible.
				ActionButton.IsEnabled = true;
			}
			// Close is re-enabled on both success and failure.
			CloseButton.IsEnabled = true;
		}
	}
}
