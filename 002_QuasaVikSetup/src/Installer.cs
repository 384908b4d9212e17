/*
 * Installs and uninstalls a per-user launcher. Install creates the folder, writes the launcher
 * from an embedded resource, copies the running executable in as the uninstaller, creates or
 * removes shortcuts and writes a current-user uninstall registry entry. Uninstall runs in two
 * stages: RelaunchFromTemp starts a temporary copy with --uninstall-run, and that copy calls
 * Uninstall to remove shortcuts, the registry key, the install folder and, on request, the game
 * data. Log appends timestamped lines to one temp file under a lock, and Describe flattens
 * exception chains for display.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.Win32;

namespace QuasaVik.Setup
{
	internal static class Installer
	{
		public const string AppName = "QuasaVik";
		public const string Version = "1.1.0";

		public const string PrestarterExeName = "QuasaVik_Prestarter.exe";
		public const string UninstallerExeName = "unins000.exe";

		private const string ResourceName = "QuasaVik_Prestarter.exe";
		private const string ShortcutFileName = "QuasaVik.lnk";
		private const string RegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\QuasaVik";

		// Установка в LocalAppData, поэтому UAC не запрашивается.
		public static string InstallDir
		{
			get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", AppName); }
		}

		public static string GameDataDir
		{
			get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppName); }
		}

		public static string PrestarterPath { get { return Path.Combine(InstallDir, PrestarterExeName); } }
		public static string UninstallerPath { get { return Path.Combine(InstallDir, UninstallerExeName); } }

		// Ярлык ведет на лаунчер, а не на деинсталлятор
		public static string DesktopShortcut
		{
			get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), ShortcutFileName); }
		}

		public static string StartMenuShortcut
		{
			get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), ShortcutFileName); }
		}

		/// <summary>
		/// Only the launcher file is checked; the uninstaller and registry entry play no part.
		/// </summary>
		public static bool IsInstalled
		{
			get { return File.Exists(PrestarterPath); }
		}

		/// <summary>
		/// The folder must exist before extraction. Unchecked shortcuts are deleted so that a
		/// reinstall drops earlier ones. The registry entry comes last so EstimatedSize counts both
		/// executables. A shortcut failure throws out of here, so no registry entry is written.
		/// </summary>
		public static void Install(bool desktopShortcut, bool startMenuShortcut)
		{
			Log("Установка в " + InstallDir);
			Directory.CreateDirectory(InstallDir);

			ExtractPrestarter();
			CopySelfAsUninstaller();

			if (desktopShortcut) CreateShortcut(DesktopShortcut); else Delete(DesktopShortcut);
			if (startMenuShortcut) CreateShortcut(StartMenuShortcut); else Delete(StartMenuShortcut);

			WriteUninstallEntry();
			Log("Установка завершена");
		}

		private static void ExtractPrestarter()
		{
			var asm = Assembly.GetExecutingAssembly();
			// The name must match the embedded resource exactly; a missing resource yields null.
			using (var resource = asm.GetManifestResourceStream(ResourceName))
			{
				if (resource == null) throw new Exception("В установщике нет вшитого " + ResourceName);
				try
				{
					// FileMode.Create truncates an existing launcher; an IOException here becomes
					// the "close it and retry" message.
					using (var file = new FileStream(PrestarterPath, FileMode.Create, FileAccess.Write, FileShare.None))
						resource.CopyTo(file);
				}
				catch (IOException ex)
				{
					// Папка в LocalAppData, поэтому UAC не поможет — просто занят
					Log("Не удалось записать " + PrestarterPath + ": " + ex.Message);
					throw new Exception("QuasaVik уже запущен. Закройте его и повторите установку.", ex);
				}
			}
			Log("Записан " + PrestarterPath);
		}

		private static void CopySelfAsUninstaller()
		{
			var own = Assembly.GetExecutingAssembly().Location;
			// Running unins000.exe from the install folder would otherwise copy the file onto
			// itself; full paths are compared case-insensitively.
			if (String.Equals(Path.GetFullPath(own), Path.GetFullPath(UninstallerPath), StringComparison.OrdinalIgnoreCase))
				return;
			File.Copy(own, UninstallerPath, overwrite: true);
			Log("Записан " + UninstallerPath);
		}

		// Через COM (WScript.Shell), без интероп-сборки
		private static void CreateShortcut(string linkPath)
		{
			try
			{
				// Returns null when the ProgID is not registered; later calls are late-bound
				// through dynamic.
				var shellType = Type.GetTypeFromProgID("WScript.Shell");
				if (shellType == null) throw new Exception("WScript.Shell недоступен");

				dynamic shell = Activator.CreateInstance(shellType);
				dynamic link = shell.CreateShortcut(linkPath);
				link.TargetPath = PrestarterPath;
				link.WorkingDirectory = InstallDir;
				// ",0" takes the first icon inside the launcher executable.
				link.IconLocation = PrestarterPath + ",0";
				link.Description = "Запуск QuasaVik";
				link.Save();
				Log("Ярлык: " + linkPath);
			}
			catch (Exception ex)
			{
				Log("Не удалось создать ярлык " + linkPath + ": " + ex.Message);
				// The rethrow aborts Install, keeping the original exception as the inner one.
				throw new Exception("Не удалось создать ярлык: " + ex.Message, ex);
			}
		}

		/// <summary>
		/// Registry failures are only logged, so installation still counts as successful.
		/// </summary>
		private static void WriteUninstallEntry()
		{
			try
			{
				using (var key = Registry.CurrentUser.CreateSubKey(RegistryPath))
				{
					if (key == null) return;
					key.SetValue("DisplayName", AppName);
					key.SetValue("DisplayVersion", Version);
					key.SetValue("Publisher", AppName);
					key.SetValue("DisplayIcon", PrestarterPath);
					key.SetValue("InstallLocation", InstallDir);
					// --uninstall makes App open in UninstallConfirm mode.
					key.SetValue("UninstallString", "\"" + UninstallerPath + "\" --uninstall");
					key.SetValue("NoModify", 1, RegistryValueKind.DWord);
					key.SetValue("NoRepair", 1, RegistryValueKind.DWord);

					// For example, 1,500,000 bytes gives 1464 KB; 0 means the size could not be
					// read, and then the value is omitted.
					int kb = DirectorySizeKb(InstallDir);
					if (kb > 0) key.SetValue("EstimatedSize", kb, RegistryValueKind.DWord);
				}
				Log("Запись в списке программ создана");
			}
			catch (Exception ex)
			{
				Log("Не удалось создать запись в списке программ: " + ex.Message);
			}
		}

		// Иначе деинсталлятор не сможет удалить собственный файл
		public static bool RelaunchFromTemp(string targetDir, bool purgeGameData)
		{
			var own = Assembly.GetExecutingAssembly().Location;
			// False means the running file's own folder is not targetDir, so the caller can
			// uninstall in place.
			if (!IsInside(own, targetDir)) return false;

			// A fresh GUID per run keeps repeated relaunches from colliding on the temp file name.
			var copy = Path.Combine(Path.GetTempPath(), "quasavik-unins-" + Guid.NewGuid().ToString("N") + ".exe");
			File.Copy(own, copy, overwrite: true);

			// --uninstall-run skips confirmation in App; the target is quoted for paths with
			// spaces, and the purge choice is forwarded.
			var args = "--uninstall-run --target \"" + targetDir + "\"" + (purgeGameData ? " --purge" : String.Empty);
			Process.Start(new ProcessStartInfo { FileName = copy, Arguments = args, UseShellExecute = false });
			Log("Удаление продолжается из " + copy);
			return true;
		}

		// Файлы лаунчера удаляются всегда; его настройки и сохранения (%AppData%\QuasaVik) — только по --purge
		public static void Uninstall(string targetDir, bool purgeGameData)
		{
			Log("Удаление " + targetDir);

			Delete(DesktopShortcut);
			Delete(StartMenuShortcut);

			try { Registry.CurrentUser.DeleteSubKeyTree(RegistryPath, throwOnMissingSubKey: false); }
			catch (Exception ex) { Log("Реестр: " + ex.Message); }

			// targetDir comes from the caller, not from InstallDir, so a --target value decides
			// what is removed.
			DeleteDirectory(targetDir);

			if (purgeGameData)
				DeleteDirectory(GameDataDir);

			Log("Удаление завершено");
		}

		// Папка бывает занята первые секунды, поэтому несколько попыток
		private static void DeleteDirectory(string path)
		{
			if (!Directory.Exists(path)) return;

			// Up to six tries, 500 ms apart, so about three seconds; it still sleeps after the
			// last failure.
			for (int attempt = 1; attempt <= 6; attempt++)
			{
				try { Directory.Delete(path, recursive: true); return; }
				catch { System.Threading.Thread.Sleep(500); }
			}

			// Не вышло целиком — удаляем хотя бы незанятые файлы
			foreach (var file in SafeEnumerateFiles(path))
			{
				try { File.SetAttributes(file, FileAttributes.Normal); File.Delete(file); }
				catch (Exception ex) { Log("Занят, оставляем: " + file + " (" + ex.Message + ")"); }
			}
			// This succeeds only if every file is gone, and then it also removes the empty
			// subfolders.
			try { Directory.Delete(path, recursive: true); }
			catch (Exception ex) { Log("Не удалось удалить " + path + ": " + ex.Message); }
		}

		private static string[] SafeEnumerateFiles(string path)
		{
			// Any enumeration error gives an empty list, so the fallback goes straight to the
			// final delete.
			try { return Directory.GetFiles(path, "*", SearchOption.AllDirectories); }
			catch { return new string[0]; }
		}

		private static bool IsInside(string file, string directory)
		{
			try
			{
				// Trailing separators are trimmed so "C:\a\" equals "C:\a". Only the file's own
				// folder is compared, so subfolders do not match, and any exception gives false.
				var dir = Path.GetFullPath(Path.GetDirectoryName(file) ?? String.Empty).TrimEnd(Path.DirectorySeparatorChar);
				var target = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
				return String.Equals(dir, target, StringComparison.OrdinalIgnoreCase);
			}
			catch { return false; }
		}

		private static void Delete(string path)
		{
			try { if (File.Exists(path)) File.Delete(path); }
			catch (Exception ex) { Log("Не удалось удалить " + path + ": " + ex.Message); }
		}

		private static int DirectorySizeKb(string path)
		{
			try
			{
				long bytes = new DirectoryInfo(path).GetFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
				// Sizes under 1 KB round up to 1, for example 300 bytes gives 1 instead of 0.
				return (int)Math.Max(1, bytes / 1024);
			}
			catch { return 0; }
		}

		/// <summary>
		/// This only orders appends from threads of one process.
		/// </summary>
		private static readonly object logGate = new object();
		// С BOM, чтобы русский текст в логе читался в любом редакторе
		private static readonly Encoding Utf8WithBom = new UTF8Encoding(encoderShouldEmitUTF8Identifier: true);

		public static string LogPath
		{
			// The temp-copy uninstaller writes to this same file, so both stages share one log.
			get { return Path.Combine(Path.GetTempPath(), "quasavik-setup.log"); }
		}

		public static void Log(string message)
		{
			try
			{
				lock (logGate)
				{
					File.AppendAllText(LogPath,
						DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + message + Environment.NewLine,
						Utf8WithBom);
				}
			}
			catch { }
		}

		// Собирает сообщения всей цепочки InnerException без повторов
		public static string Describe(Exception ex)
		{
			if (ex == null) return "неизвестная ошибка";

			var lines = new List<string>();
			for (var cur = ex; cur != null; cur = cur.InnerException)
			{
				string message = (cur.Message ?? String.Empty).Trim();
				// Empty and repeated messages are dropped: a chain of "A", "A", "B" yields "A →
				// B".
				if (message.Length > 0 && !lines.Contains(message)) lines.Add(message);
			}
			// If every message is empty, the outer exception's type name is shown.
			return lines.Count > 0 ? String.Join(" → ", lines.ToArray()) : ex.GetType().Name;
		}
	}
}
