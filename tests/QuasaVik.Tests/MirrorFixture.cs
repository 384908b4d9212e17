/*
 * Starts one nginx master on a fresh temp prefix, using the nginx.conf copied beside the test
 * binaries, and waits until the com mirror answers. Tests then get the on-disk folder, the URL and
 * the ETag for each mirror, and can empty both mirrors with Clear. Dispose sends nginx the stop
 * signal using the same arguments, waits for the master to exit, and deletes the prefix.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;

namespace QuasaVik.Tests
{
    /// <summary>
    /// Оба зеркала престартера: nginx из stubs/mirror/nginx.conf на временном
    /// префиксе, на адресе из App.config (RuMirror и ComMirror).
    /// </summary>
    public sealed class MirrorFixture : IDisposable
    {
        private const string Nginx = "/usr/sbin/nginx";

        public readonly string Prefix = Path.Combine(Path.GetTempPath(), "quasavik-mirror-" + Guid.NewGuid().ToString("N"));
        public readonly HttpClient Http = new HttpClient();
        private readonly string arguments;
        private readonly Process master;

        public MirrorFixture()
        {
            Directory.CreateDirectory(Prefix);
            // The same prefix and config are reused by Dispose's stop command, so that command
            // addresses this instance.
            arguments = "-p \"" + Prefix + "/\" -c \"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "nginx.conf") + "\"";
            master = Process.Start(new ProcessStartInfo(Nginx, arguments) { UseShellExecute = false });

            // 50 attempts at 100 ms each give nginx about 5 seconds to come up.
            for (int attempt = 0; attempt < 50; attempt++)
            {
                try
                {
                    // Any HTTP answer, even a 404, counts as ready; a refused connection surfaces
                    // through .Result as an AggregateException.
                    Http.GetAsync(Url("com", "")).Result.Dispose();
                    return;
                }
                catch (AggregateException)
                {
                    Thread.Sleep(100);
                }
            }
            // A constructor that throws yields no object for anyone to dispose, so nginx and the
            // prefix are cleaned up here first.
            Dispose();
            throw new Exception("nginx не отвечает");
        }

        public string Folder(string mirror)
        {
            return Path.Combine(Prefix, mirror);
        }

        public string Url(string mirror, string file)
        {
            // Any name other than "ru" maps to ComMirror.
            return ConfigurationManager.AppSettings[mirror == "ru" ? "RuMirror" : "ComMirror"] + "/" + file;
        }

        public string ETag(string mirror, string file)
        {
            using (var response = Http.SendAsync(new HttpRequestMessage(HttpMethod.Head, Url(mirror, file))).Result)
                return response.Headers.ETag.ToString();
        }

        public void Clear()
        {
            foreach (string mirror in new[] { "ru", "com" })
            {
                // Afterwards both mirror folders exist and are empty.
                if (Directory.Exists(Folder(mirror))) Directory.Delete(Folder(mirror), true);
                Directory.CreateDirectory(Folder(mirror));
            }
        }

        public void Dispose()
        {
            Process.Start(new ProcessStartInfo(Nginx, arguments + " -s stop") { UseShellExecute = false }).WaitForExit();
            master.WaitForExit(10000);
            Http.Dispose();
            Directory.Delete(Prefix, true);
        }
    }
}
