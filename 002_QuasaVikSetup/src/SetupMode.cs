namespace QuasaVik.Setup
{
	// Что делает запуск установщика: по аргументам командной строки (App.OnStartup)
	public enum SetupMode
	{
		Install,
		UninstallConfirm,
		UninstallRun
	}
}
