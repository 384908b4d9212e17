using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace QuasaVik.Prestarter
{
    /// <summary>
    /// Журнал в %AppData%\QuasaVik\prestarter.log.
    /// </summary>
    internal static class Logger
    {
        private const long MaxSize = 512L * 1024L;

        private static readonly object gate = new object();
        private static readonly Encoding Utf8WithBom = new UTF8Encoding(encoderShouldEmitUTF8Identifier: true);

        private static string path;

        /// <summary>Путь к журналу либо null, если запись включить не удалось.</summary>
        public static string Path => path;

        public static void Init(string directory)
        {
            try
            {
                // Ротация одним файлом: журнал не должен разрастаться месяцами.
                string file = System.IO.Path.Combine(directory, "prestarter.log");
                var info = new FileInfo(file);
                if (info.Exists && info.Length > MaxSize)
                    File.Delete(file);

                path = file;
                Write("=== Запуск престартера, ОС " + Environment.OSVersion.Version + ", CLR " + Environment.Version + " ===");
            }
            catch
            {
                path = null;
            }
        }

        public static void Write(string message)
        {
            if (path == null)
                return;

            try
            {
                lock (gate)
                    File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + message + Environment.NewLine, Utf8WithBom);
            }
            catch
            {
                // Нет журнала — работать всё равно должно.
            }
        }

        /// <summary>
        /// Текст ошибки целиком с причинами. <c>Message</c> у высокоуровневых
        /// исключений бывает одной бесполезной фразой, а внутренняя <c>IOException</c>
        /// как раз и объясняет, от чего сбой.
        /// </summary>
        public static string Describe(Exception ex)
        {
            if (ex == null)
                return "неизвестная ошибка";

            var parts = new List<string>();
            for (Exception current = ex; current != null; current = current.InnerException)
            {
                string text = (current.Message ?? string.Empty).Trim();
                if (text.Length > 0 && !parts.Contains(text))
                    parts.Add(text);
            }

            return parts.Count > 0 ? string.Join(" → ", parts) : ex.GetType().Name;
        }
    }
}
