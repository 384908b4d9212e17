using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace QuasaVik.Prestarter
{
    public class PrestarterLogic
    {
        private const string RuMirror = "https://cdn.mirror-ru.example";
        private const string ComMirror = "https://launcher.mirror-com.example";
        private const string LauncherFile = "QuasaVik.jar";
        private const string JavaFile = "jre-full.zip";
        private const string AssetsFile = "assets.zip";
        
        /// Connection timeout - how long to wait for response headers.
        private static readonly TimeSpan HeadersTimeout = TimeSpan.FromSeconds(45);

        /// Data transfer timeout - how long to wait between two chunks of data.
        private static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(60);

        /// How many times to try each mirror before moving on to the next one.
        private const int AttemptsPerMirror = 3;

        public class DownloadProgress
        {
            public string FileName;
            public long BytesRead;
            public long TotalBytes;
            public double Percent;
            public double BytesPerSecond;
            public TimeSpan? Remaining;
        }

        private class RemoteFileInfo
        {
            public long ContentLength;
            public string ETag;
        }

        private class RemoteFileBody
        {
            public byte[] Bytes;
            public string ETag;
        }

        private class PermanentDownloadException : Exception
        {
            public PermanentDownloadException(string message) : base(message) { }
        }

        private readonly string basePath;
        private readonly string region;
        private readonly HttpClient httpClient;
        private void Status(string text) { OnStatusChanged?.Invoke(text); OnIndeterminateChanged?.Invoke(true); }
        public event Action<string> OnStatusChanged;
        public event Action<DownloadProgress> OnProgressChanged;
        public event Action<bool> OnIndeterminateChanged;
        public event Func<string, string, Task<bool>> OnDialogNeeded;

        /// <param name="basePath">Directory for downloaded files.</param>
        /// <param name="region">Region: "ru" or "com".</param>
        public PrestarterLogic(string basePath, string region)
        {
            this.basePath = basePath;
            this.region = region;
            var handler = new HttpClientHandler
            {
                AllowAutoRedirect = true,
                // Files are compressed, but stay compressed and are handed to the launcher as is.
                AutomaticDecompression = DecompressionMethods.None,
            };
            // Total time for a request is unlimited, limits for connecting
            // and waiting between chunks are below - individual requests set them.
            httpClient = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
            httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("QuasaVik-Prestarter/1.1");
        }

        /// Mirrors in order of priority - the chosen region goes first, the other one is the fallback.
        private string[] Mirrors
        {
            get
            {
                string ru = ConfigurationManager.AppSettings["RuMirror"] ?? RuMirror;
                string com = ConfigurationManager.AppSettings["ComMirror"] ?? ComMirror;
                return region == "ru"
                    ? new[] { ru, com }
                    : new[] { com, ru };
            }
        }

        public async Task Run()
        {
            Logger.Write($"Регион: {region}");

            Status("Проверка Java...");
            string javaPath = await CheckAndInstallJava();
            if (javaPath == null)
                throw new Exception("Установка Java отменена");

            Status("Проверка лаунчера...");
            string launcherPath = Path.Combine(basePath, LauncherFile);
            await DownloadOrUpdateLauncher(launcherPath);

            Status("Проверка ассетов...");
            await CheckAssets();

            Status("Запуск лаунчера...");
            LaunchMinecraft(javaPath, launcherPath);
        }

        private async Task<string> CheckAndInstallJava()
        {
            string javaDirectory = Path.Combine(basePath, "Java");
            string extractPath = Path.Combine(javaDirectory, "jre-full");
            string dateFile = Path.Combine(javaDirectory, "date-updated");

            Directory.CreateDirectory(javaDirectory);

            // Java is re-checked at most once in 30 days.
            if (File.Exists(dateFile))
            {
                try
                {
                    DateTime lastUpdate = DateTime.Parse(File.ReadAllText(dateFile));
                    if (DateTime.Now - lastUpdate < TimeSpan.FromDays(30))
                    {
                        string javaExe = FindJavaExe(extractPath);
                        if (javaExe != null)
                            return Path.GetDirectoryName(Path.GetDirectoryName(javaExe));
                    }
                }
                catch { /* корявая дата - пойдём качать */ }
            }

            bool needsInstall = !Directory.Exists(extractPath) || FindJavaExe(extractPath) == null;
            string question = needsInstall
                ? "Для запуска необходимо установить Java Runtime Environment.\n\nСкачать сейчас?"
                : "Доступно обновление Java Runtime Environment.\n\nОбновить сейчас?";

            bool userAccepted = false;
            if (OnDialogNeeded != null)
                userAccepted = await OnDialogNeeded("QuasaVik", question);

            if (!userAccepted && needsInstall)
                return null;

            // Java установлена, пользователь просто отказался обновлять - жмём как есть.
            if (!userAccepted && !needsInstall)
            {
                string javaExe = FindJavaExe(extractPath);
                if (javaExe != null)
                    return Path.GetDirectoryName(Path.GetDirectoryName(javaExe));
            }

            Status("Скачивание Java...");
            string javaZip = Path.Combine(basePath, "java-temp.zip");
            await Download(JavaFile, javaZip);

            Status("Распаковка Java...");
            if (Directory.Exists(extractPath))
                DeleteDirectory(extractPath);

            Directory.CreateDirectory(extractPath);
            Extract(javaZip, extractPath);
            SafeDelete(javaZip);

            string installedJavaExe = FindJavaExe(extractPath);
            if (installedJavaExe == null)
                throw new Exception("Не удалось найти java.exe в распакованном архиве");

            string javaPath = Path.GetDirectoryName(Path.GetDirectoryName(installedJavaExe));
            File.WriteAllText(dateFile, DateTime.Now.ToString("o"));
            return javaPath;
        }

        /// <summary>
        /// Looks for java.exe under the extraction root - directly in the archive root
        /// and in any nesting levels (jre-full -> x.y.z -> bin).
        /// </summary>
        private string FindJavaExe(string rootPath)
        {
            if (!Directory.Exists(rootPath)) return null;
            return Directory.GetFiles(rootPath, "java.exe", SearchOption.AllDirectories).FirstOrDefault();
        }

        private async Task DownloadOrUpdateLauncher(string launcherPath)
        {
            // ETag с прошлого скачивания; маячок переживает повторные запуски.
            string tagPath = launcherPath + ".tag";

            if (!File.Exists(launcherPath))
            {
                Status("Скачивание лаунчера...");
                string etag = await Download(LauncherFile, launcherPath);
                SaveTag(tagPath, etag);
                return;
            }

            Status("Проверка обновлений лаунчера...");
            try
            {
                RemoteFileInfo remote = await Head(LauncherFile);
                long localSize = new FileInfo(launcherPath).Length;
                string localTag = ReadTag(tagPath);

                if (remote.ContentLength == localSize && !string.IsNullOrEmpty(remote.ETag)
                    && remote.ETag == localTag)
                {
                    Logger.Write("Лаунчер актуален (ETag совпал)");
                    return;
                }

                // Размер совпал, а сравнивать не с чем (маячка нет) - сверим содержимое,
                // иначе проверка перекачивала бы лаунчер на каждом запуске.
                if (remote.ContentLength == localSize && string.IsNullOrEmpty(localTag))
                {
                    RemoteFileBody body = await GetBytes(LauncherFile);
                    string remoteHash = ComputeSHA256(body.Bytes);
                    if (remoteHash != ComputeSHA256(File.ReadAllBytes(launcherPath)))
                    {
                        Status("Обновление лаунчера...");
                        File.WriteAllBytes(launcherPath, body.Bytes);
                    }
                    // Маячок добавим в любом случае, чтобы следующие запуски не
                    // перечитывали сам лаунчер целиком.
                    SaveTag(tagPath, body.ETag ?? remote.ETag);
                    return;
                }

                Status("Обновление лаунчера...");
                string newTag = await Download(LauncherFile, launcherPath);
                SaveTag(tagPath, newTag ?? remote.ETag);
            }
            catch (Exception err)
            {
                // Нет сети или зеркало недоступно - запускаем то, что уже есть.
                Logger.Write($"Проверка обновления лаунчера не удалась: {Logger.Describe(err)}");
            }
        }

        private async Task CheckAssets()
        {
            string assetsPath = Path.Combine(basePath, "updates", "assets");
            if (Directory.Exists(assetsPath))
                return;

            bool download = false;
            if (OnDialogNeeded != null)
                download = await OnDialogNeeded("Более быстрый запуск",
                    "Доступен более быстрый запуск игры.\n\nСкачать ресурсы Minecraft архивом?");

            if (!download) return;

            Status("Скачивание ресурсов Minecraft...");
            string assetsZip = Path.Combine(basePath, "assets-temp.zip");
            await Download(AssetsFile, assetsZip);

            Status("Распаковка ресурсов Minecraft...");
            // Папка ресурсов появляется только целой: по ней решают, предлагать ли ресурсы снова.
            string extractingPath = assetsPath + "-temp";
            if (Directory.Exists(extractingPath))
                DeleteDirectory(extractingPath);
            Extract(assetsZip, extractingPath);
            Directory.Move(extractingPath, assetsPath);
            SafeDelete(assetsZip);
        }

        /// <summary>
        /// Downloads a file to the temp file <paramref name="destination"/> + ".part".
        /// The existing <paramref name="destination"/> is untouched until everything
        /// is fully downloaded and verified - so the working old file
        /// is never left broken if the download gets interrupted or turns out corrupt.
        /// </summary>
        /// <returns>ETag of the downloaded file, can be null if the server didn't send one.</returns>
        private async Task<string> Download(string fileName, string destination)
        {
            string destinationDirectory = Path.GetDirectoryName(destination);
            if (!string.IsNullOrEmpty(destinationDirectory))
                Directory.CreateDirectory(destinationDirectory);

            string tempPath = destination + ".part";
            string tagPath = destination + ".part.tag";

            string etag = await FetchToTemp(fileName, tempPath, tagPath);

            // Swap only now, when the file on disk is already complete:
            // if the source is locked, the old working file is untouched
            // and the next launch will just redownload the same version.
            try
            {
                if (File.Exists(destination)) File.Delete(destination);
                File.Move(tempPath, destination);
                SafeDelete(tagPath);
            }
            catch (Exception err)
            {
                Logger.Write($"Не удалось заменить {destination}: {Logger.Describe(err)}");
                throw new Exception(
                    $"Файл {Path.GetFileName(destination)} занят другой программой. " +
                    "Закройте лаунчер и попробуйте снова.", err);
            }

            return etag;
        }

        /// <summary>
        /// Puts the file into the temp file.
        /// Tries mirrors in order and retries each one after network failures.
        /// A rejection by the mirror (4xx) is not retried - goes straight to the next mirror.
        /// Each attempt continues a partially downloaded file.
        /// </summary>
        private async Task<string> FetchToTemp(string fileName, string tempPath, string tagPath)
        {
            Exception lastError = null;

            foreach (string mirror in Mirrors)
            {
                string url = $"{mirror}/{fileName}";
                for (int attempt = 1; attempt <= AttemptsPerMirror; attempt++)
                {
                    try
                    {
                        string etag = await DownloadToTemp(fileName, url, tempPath, tagPath);
                        Logger.Write($"Скачано: {url}");
                        return etag;
                    }
                    catch (PermanentDownloadException err)
                    {
                        lastError = err;
                        Logger.Write($"{url}: {err.Message} — переходим на другое зеркало");
                        break;
                    }
                    catch (Exception err)
                    {
                        lastError = err;
                        Logger.Write($"{url} (попытка {attempt}/{AttemptsPerMirror}): {Logger.Describe(err)}");

                        if (attempt < AttemptsPerMirror)
                        {
                            Status($"Ошибка сети, повтор {attempt + 1}/{AttemptsPerMirror}...");
                            await Task.Delay(TimeSpan.FromSeconds(2 * attempt));
                        }
                    }
                }
            }

            throw new Exception($"Не удалось скачать {fileName}. {Logger.Describe(lastError)}", lastError);
        }

        private async Task<string> DownloadToTemp(string fileName, string url, string tempPath, string tagPath)
        {
            // Resume an unfinished download. With no ETag marker
            // there's nothing to compare with the remote file, and a partial remainder is indistinguishable
            // from the complete one - remove it and start from scratch.
            long resumeFrom = 0;
            string oldTag = ReadTag(tagPath);
            if (File.Exists(tempPath))
            {
                if (!string.IsNullOrEmpty(oldTag))
                    resumeFrom = new FileInfo(tempPath).Length;
                else
                    SafeDelete(tempPath);
            }

            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                if (resumeFrom > 0)
                {
                    request.Headers.Range = new RangeHeaderValue(resumeFrom, null);
                    // If the file has changed on the server, the range won't match the version,
                    // and we'll get the whole new file instead of a continuation.
                    request.Headers.TryAddWithoutValidation("If-Range", oldTag);
                    Logger.Write($"Докачка {url} с байта {resumeFrom}");
                }

                using (var cts = new CancellationTokenSource(HeadersTimeout))
                using (HttpResponseMessage response =
                    await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token))
                {
                    int status = (int)response.StatusCode;

                    if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                    {
                        SafeDelete(tempPath);
                        SafeDelete(tagPath);
                        throw new IOException("сервер отклонил докачку, файл будет скачан заново");
                    }

                    if (status >= 400 && status < 500)
                        throw new PermanentDownloadException($"сервер ответил {status} {response.ReasonPhrase}");

                    if (!response.IsSuccessStatusCode)
                        throw new IOException($"сервер ответил {status} {response.ReasonPhrase}");

                    bool append = response.StatusCode == HttpStatusCode.PartialContent;
                    if (!append) resumeFrom = 0; // server sent complete file, restart necessary

                    string etag = response.Headers.ETag != null ? response.Headers.ETag.ToString() : null;
                    if (!string.IsNullOrEmpty(etag))
                        SaveTag(tagPath, etag);

                    long totalBytes = -1;
                    // For a 206 response the total length is in ContentRange (e.g. bytes 4096-1234566/1234567),
                    // for a full 200 response - ContentLength.
                    ContentRangeHeaderValue contentRange = response.Content.Headers.ContentRange;
                    if (append && contentRange != null && contentRange.Length.HasValue)
                        totalBytes = contentRange.Length.Value;
                    else if (response.Content.Headers.ContentLength.HasValue)
                        totalBytes = response.Content.Headers.ContentLength.Value + resumeFrom;

                    await CopyToFile(fileName, response, tempPath, append, resumeFrom, totalBytes);

                    // Download closed cleanly but the size differs from what was promised.
                    // Signal an error to have the caller try again.
                    if (totalBytes > 0)
                    {
                        long actual = new FileInfo(tempPath).Length;
                        if (actual != totalBytes)
                            throw new IOException($"скачано {actual} из {totalBytes} байт");
                    }
                    return etag;
                }
            }
        }

        private async Task CopyToFile(string fileName, HttpResponseMessage response,
            string tempPath, bool append, long alreadyHave, long totalBytes)
        {
            bool canReportProgress = totalBytes > 0;
            OnIndeterminateChanged?.Invoke(!canReportProgress);

            using (Stream contentStream = await response.Content.ReadAsStreamAsync())
            using (var fileStream = new FileStream(tempPath,
                append ? FileMode.Append : FileMode.Create,
                FileAccess.Write, FileShare.None, 81920, true))
            {
                byte[] buffer = new byte[81920];
                long totalRead = alreadyHave;

                var startTime = DateTime.UtcNow;
                var lastUpdateTime = startTime;
                long lastTotalRead = totalRead;
                double smoothedSpeed = 0;

                while (true)
                {
                    // A read that has waited more than StallTimeout is treated as a broken connection.
                    Task<int> readTask = contentStream.ReadAsync(buffer, 0, buffer.Length);
                    if (await Task.WhenAny(readTask, Task.Delay(StallTimeout)) != readTask)
                    {
                        Observe(readTask);
                        throw new IOException($"нет данных дольше {StallTimeout.TotalSeconds:F0} с");
                    }

                    int bytesRead = await readTask;
                    if (bytesRead <= 0) break;

                    await fileStream.WriteAsync(buffer, 0, bytesRead);
                    totalRead += bytesRead;

                    if (canReportProgress)
                    {
                        var now = DateTime.UtcNow;
                        double elapsedSinceLastUpdate = (now - lastUpdateTime).TotalSeconds;

                        if (elapsedSinceLastUpdate >= 0.3)
                        {
                            double currentSpeed = (totalRead - lastTotalRead) / elapsedSinceLastUpdate;
                            smoothedSpeed = smoothedSpeed <= 0 ? currentSpeed : smoothedSpeed * 0.7 + currentSpeed * 0.3;

                            OnProgressChanged?.Invoke(new DownloadProgress
                            {
                                FileName = fileName,
                                BytesRead = totalRead,
                                TotalBytes = totalBytes,
                                Percent = (double)totalRead / totalBytes * 100,
                                BytesPerSecond = currentSpeed,
                                Remaining = smoothedSpeed > 1 ? TimeSpan.FromSeconds((totalBytes - totalRead) / smoothedSpeed) : (TimeSpan?)null
                            });

                            lastUpdateTime = now;
                            lastTotalRead = totalRead;
                        }
                    }
                }

                double totalElapsed = (DateTime.UtcNow - startTime).TotalSeconds;
                double averageSpeed = totalElapsed > 0 ? (totalRead - alreadyHave) / totalElapsed : 0;
                OnProgressChanged?.Invoke(new DownloadProgress
                {
                    FileName = fileName,
                    BytesRead = totalRead,
                    TotalBytes = totalBytes > 0 ? totalBytes : totalRead,
                    Percent = 100,
                    BytesPerSecond = averageSpeed,
                    Remaining = TimeSpan.Zero
                });
            }
        }

        /// <summary>
        /// Get info about remote file.
        /// </summary>
        private async Task<RemoteFileInfo> Head(string fileName)
        {
            Exception lastError = null;
            foreach (string mirror in Mirrors)
            {
                string url = $"{mirror}/{fileName}";
                try
                {
                    using (var request = new HttpRequestMessage(HttpMethod.Head, url))
                    using (var cts = new CancellationTokenSource(HeadersTimeout))
                    using (HttpResponseMessage response =
                        await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token))
                    {
                        if (!response.IsSuccessStatusCode)
                            throw new IOException($"сервер ответил {(int)response.StatusCode} {response.ReasonPhrase}");

                        return new RemoteFileInfo
                        {
                            ContentLength = response.Content.Headers.ContentLength ?? -1,
                            ETag = response.Headers.ETag != null ? response.Headers.ETag.ToString() : null
                        };
                    }
                }
                catch (Exception err)
                {
                    lastError = err;
                    Logger.Write($"HEAD {url}: {Logger.Describe(err)}");
                }
            }

            throw new Exception($"Не удалось получить сведения о {fileName}. {Logger.Describe(lastError)}", lastError);
        }

        /// <summary>
        /// Download remote bytes.
        /// </summary>
        private async Task<RemoteFileBody> GetBytes(string fileName)
        {
            Exception lastError = null;
            foreach (string mirror in Mirrors)
            {
                string url = $"{mirror}/{fileName}";
                try
                {
                    using (var cts = new CancellationTokenSource(HeadersTimeout + StallTimeout))
                    using (HttpResponseMessage response =
                        await httpClient.GetAsync(url, HttpCompletionOption.ResponseContentRead, cts.Token))
                    {
                        response.EnsureSuccessStatusCode();
                        return new RemoteFileBody
                        {
                            Bytes = await response.Content.ReadAsByteArrayAsync(),
                            ETag = response.Headers.ETag != null ? response.Headers.ETag.ToString() : null
                        };
                    }
                }
                catch (Exception err)
                {
                    lastError = err;
                    Logger.Write($"GET {url}: {Logger.Describe(err)}");
                }
            }

            throw new Exception($"Не удалось скачать {fileName}. {Logger.Describe(lastError)}", lastError);
        }

        private void LaunchMinecraft(string javaPath, string launcherPath)
        {
            string javaExe = Path.Combine(javaPath, "bin", "java.exe");

            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = javaExe,
                    Arguments = $"-Dlauncher.noJavaCheck=true -jar \"{launcherPath}\"",
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };

            process.Start();
            Thread.Sleep(500);

            if (process.HasExited)
                throw new Exception($"Лаунчер закрылся сразу после запуска (код {process.ExitCode})");

            Logger.Write($"Лаунчер запущен: {javaExe}");
        }

        private string ComputeSHA256(byte[] data)
        {
            using (var sha256 = SHA256.Create())
                return BitConverter.ToString(sha256.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        private void Extract(string zipPath, string destination)
        {
            try
            {
                ZipFile.ExtractToDirectory(zipPath, destination);
            }
            catch (InvalidDataException err)
            {
                // Битый архив - удаляем, чтобы следующий запуск скачал заново.
                SafeDelete(zipPath);
                throw new Exception("Архив повреждён, попробуйте запустить престартер ещё раз", err);
            }
        }

        private static void DeleteDirectory(string path)
        {
            // Java folder may temporarily be locked by antivirus after installation,
            // the attempt to delete it right away fails with an access error.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    Directory.Delete(path, true);
                    return;
                }
                catch (Exception err) when (attempt < 3)
                {
                    Logger.Write($"Не удалось удалить {path} (попытка {attempt}): {err.Message}");
                    Thread.Sleep(500 * attempt);
                }
            }
        }

        private static void SafeDelete(string path)
        {
            try
            {
                if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception err)
            {
                Logger.Write($"Не удалось удалить {path}: {err.Message}");
            }
        }

        private static string ReadTag(string path)
        {
            try { return File.Exists(path) ? File.ReadAllText(path).Trim() : null; }
            catch { return null; }
        }

        private static void SaveTag(string path, string tag)
        {
            if (string.IsNullOrEmpty(tag)) return;
            try { File.WriteAllText(path, tag); } catch { /* не критично - просто перескачаем чуть дольше */ }
        }

        /// Fallback exception suppressor for a task that is no longer awaited -
        /// remaining unobserved Task exceptions could surface later
        /// and appear as a crash in the log belonging to some other operation.
        private static void Observe(Task task)
        {
            task.ContinueWith(t => { var _ = t.Exception; },
                TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
