/*
 * Drives PrestarterLogic against the two nginx mirrors from MirrorFixture. Each test gets a fresh
 * base folder with the logger pointed into it, and starts with both mirrors emptied. Publish puts
 * a JRE zip holding the stub java.exe, an assets zip and the launcher jar on one mirror. Run wires
 * up the events and answers dialogs by their title, recording every question asked. LaunchedWith
 * then reads the command line that the stub java.exe wrote beside itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuasaVik.Prestarter;
using Xunit;

namespace QuasaVik.Tests
{
    /// <summary>
    /// Престартер целиком, как его ведёт MainWindow: журнал в папке теста,
    /// события подписаны, на вопросы отвечает тест. Файлы раздаёт MirrorFixture.
    /// </summary>
    public class PrestarterTests : IClassFixture<MirrorFixture>, IDisposable
    {
        /// <summary>
        /// Dialog titles the prestarter uses; Run answers the one with this title using acceptJava,
        /// and any other with acceptAssets.
        /// </summary>
        private const string JavaTitle = "QuasaVik";
        private const string AssetsTitle = "Более быстрый запуск";

        private readonly MirrorFixture mirror;
        private readonly string basePath = Path.Combine(Path.GetTempPath(), "quasavik-prestarter-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// 204800 bytes from seed 1, so every test publishes identical launcher content.
        /// </summary>
        private readonly byte[] jar = Bytes(200 * 1024, 1);
        private readonly List<string> asked = new List<string>();
        /// <summary>
        /// Holds the last progress report, which lets a test check that the final one reached 100.
        /// </summary>
        private PrestarterLogic.DownloadProgress lastProgress;

        public PrestarterTests(MirrorFixture mirror)
        {
            this.mirror = mirror;
            mirror.Clear();
            Directory.CreateDirectory(basePath);
            Logger.Init(basePath);
        }

        public void Dispose()
        {
            Directory.Delete(basePath, true);
        }

        private string JarPath => Path.Combine(basePath, "QuasaVik.jar");
        private string JavaBin => Path.Combine(basePath, "Java", "jre-full", "jre", "bin");
        private string AssetsPath => Path.Combine(basePath, "updates", "assets");

        /// <summary>
        /// A fixed seed gives repeatable bytes; seeds 2 to 5 below produce contents that differ
        /// from the jar and from each other.
        /// </summary>
        private static byte[] Bytes(int length, int seed)
        {
            var bytes = new byte[length];
            new Random(seed).NextBytes(bytes);
            return bytes;
        }

        private static void Zip(string zipPath, string entryName, byte[] content)
        {
            using (var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            using (var entry = archive.CreateEntry(entryName).Open())
                entry.Write(content, 0, content.Length);
        }

        private void Publish(string name)
        {
            string folder = mirror.Folder(name);
            byte[] java = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "java.exe"));
            // The entry sits under jre/bin, so unpacking into Java/jre-full puts the stub exactly
            // at JavaBin.
            Zip(Path.Combine(folder, "jre-full.zip"), "jre/bin/java.exe", java);
            Zip(Path.Combine(folder, "assets.zip"), "indexes/1.json", new byte[] { 123, 125 });
            File.WriteAllBytes(Path.Combine(folder, "QuasaVik.jar"), jar);
        }

        private Task Run(string region, bool acceptJava = true, bool acceptAssets = true)
        {
            // Removes the previous launch's record, so LaunchedWith waits for this run's launch
            // instead of reading a stale file.
            if (File.Exists(Path.Combine(JavaBin, "java.args")))
                File.Delete(Path.Combine(JavaBin, "java.args"));

            var logic = new PrestarterLogic(basePath, region);
            logic.OnStatusChanged += status => Assert.False(string.IsNullOrEmpty(status));
            logic.OnProgressChanged += progress => lastProgress = progress;
            logic.OnDialogNeeded += (title, message) =>
            {
                asked.Add(title);
                return Task.FromResult(title == JavaTitle ? acceptJava : acceptAssets);
            };
            return logic.Run();
        }

        /// <summary>Командная строка, с которой заглушка java.exe была запущена.</summary>
        private string[] LaunchedWith()
        {
            string file = Path.Combine(JavaBin, "java.args");
            // Polls for up to 100 × 100 ms = 10 s; the extra 100 ms gives the stub time to finish
            // writing the file.
            for (int wait = 0; wait < 100 && !File.Exists(file); wait++)
                Thread.Sleep(100);
            Thread.Sleep(100);
            return File.ReadAllLines(file);
        }

        [Fact]
        public async Task FirstStartInstallsJavaLauncherAndAssetsFromTheOtherMirrorAndLaunches()
        {
            Publish("com");

            // Region ru while only com has the files, so everything must come from the other
            // mirror.
            await Run("ru");

            Assert.Equal(new[] { JavaTitle, AssetsTitle }, asked);
            Assert.True(File.Exists(Path.Combine(JavaBin, "java.exe")));
            Assert.True(File.Exists(Path.Combine(basePath, "Java", "date-updated")));
            Assert.Equal(jar, File.ReadAllBytes(JarPath));
            Assert.Equal(mirror.ETag("com", "QuasaVik.jar"), File.ReadAllText(JarPath + ".tag"));
            Assert.True(File.Exists(Path.Combine(AssetsPath, "indexes", "1.json")));
            // No .part files or temporary zips may be left behind after a successful run.
            Assert.Empty(Directory.GetFiles(basePath, "*.part*").Concat(Directory.GetFiles(basePath, "*-temp.zip")));
            Assert.Equal(100, lastProgress.Percent);
            Assert.Equal(new[] { "-Dlauncher.noJavaCheck=true", "-jar", JarPath }, LaunchedWith());
        }

        [Fact]
        public async Task NextStartAsksNothingAndFetchesTheLauncherOnlyWhenItChanged()
        {
            Publish("com");
            await Run("com");
            asked.Clear();
            string mirrorJar = Path.Combine(mirror.Folder("com"), "QuasaVik.jar");
            // Kept so the changed file can be given the same modification time, and with the same
            // length the nginx ETag stays the same.
            DateTime published = File.GetLastWriteTimeUtc(mirrorJar);
            byte[] changed = Bytes(jar.Length, 2);
            byte[] untagged = Bytes(jar.Length, 3);

            // Тот же ETag (время и размер): лаунчер не качается заново.
            File.WriteAllBytes(mirrorJar, changed);
            File.SetLastWriteTimeUtc(mirrorJar, published);
            await Run("com");
            Assert.Empty(asked);
            Assert.Equal(jar, File.ReadAllBytes(JarPath));

            // Другой ETag: скачан новый.
            File.SetLastWriteTimeUtc(mirrorJar, published.AddHours(1));
            await Run("com");
            Assert.Equal(changed, File.ReadAllBytes(JarPath));
            Assert.Equal(mirror.ETag("com", "QuasaVik.jar"), File.ReadAllText(JarPath + ".tag"));

            // Маячка нет, размер тот же: сверка по SHA-256.
            File.Delete(JarPath + ".tag");
            // Seed 3 gives new content of the same length, so only the hash comparison can tell it
            // apart.
            File.WriteAllBytes(mirrorJar, untagged);
            await Run("com");
            Assert.Equal(untagged, File.ReadAllBytes(JarPath));
            Assert.True(File.Exists(JarPath + ".tag"));

            // Зеркала не отдают лаунчер: запускается тот, что есть.
            File.Delete(mirrorJar);
            // With the jar gone from both mirrors, the run still launches the copy already on
            // disk.
            await Run("com");
            Assert.Equal(untagged, File.ReadAllBytes(JarPath));
            Assert.Contains("-jar", LaunchedWith());
            Assert.Empty(asked);
        }

        [Fact]
        public async Task DeclinedQuestionsStopOrSkipOnlyWhatTheyAsked()
        {
            Publish("ru");

            // Declining Java aborts before anything is installed or downloaded, including the
            // launcher.
            var error = await Assert.ThrowsAsync<Exception>(() => Run("ru", acceptJava: false));
            Assert.Equal("Установка Java отменена", error.Message);
            Assert.False(Directory.Exists(Path.Combine(basePath, "Java", "jre-full")));
            Assert.False(File.Exists(JarPath));

            await Run("ru", acceptAssets: false);
            Assert.False(Directory.Exists(AssetsPath));
            Assert.Contains("-jar", LaunchedWith());

            // Через 30 дней предлагается обновление; отказ оставляет установленную Java.
            asked.Clear();
            // A round-trip timestamp 31 days old is older than the 30-day threshold.
            File.WriteAllText(Path.Combine(basePath, "Java", "date-updated"), DateTime.Now.AddDays(-31).ToString("o"));
            // The archive is removed from the mirror; declining the update must not need it, and
            // the installed Java still launches.
            File.Delete(Path.Combine(mirror.Folder("ru"), "jre-full.zip"));
            await Run("ru", acceptJava: false, acceptAssets: false);
            Assert.Equal(new[] { JavaTitle, AssetsTitle }, asked);
            Assert.Contains("-jar", LaunchedWith());
        }

        [Theory]
        [InlineData(true, 1000)]
        [InlineData(false, 1000)]
        [InlineData(true, 200 * 1024)]
        public async Task PartialDownloadIsContinuedOnlyWhenItsTagMatches(bool tagMatches, int partLength)
        {
            Publish("ru");
            await Run("ru");
            File.Delete(JarPath);

            // Начало .part нарочно не совпадает с файлом: докачка его сохранит.
            byte[] part = Enumerable.Repeat((byte)'X', partLength).ToArray();
            File.WriteAllBytes(JarPath + ".part", part);
            // A quoted tag that cannot equal the mirror's ETag, so the part has to be discarded.
            File.WriteAllText(JarPath + ".part.tag", tagMatches ? mirror.ETag("ru", "QuasaVik.jar") : "\"other\"");

            await Run("ru");

            // With a matching tag and 1000 bytes, the result is 1000 'X' bytes followed by jar
            // bytes 1000 to 204799, 204800 in all. A 204800-byte part is as long as the jar, so it
            // is fetched whole, just as when the tag does not match.
            bool continued = tagMatches && partLength < jar.Length;
            byte[] expected = continued ? part.Concat(jar.Skip(partLength)).ToArray() : jar;
            Assert.Equal(expected, File.ReadAllBytes(JarPath));
            Assert.False(File.Exists(JarPath + ".part"));
            Assert.False(File.Exists(JarPath + ".part.tag"));
        }

        [Fact]
        public async Task MissingFileIsNamedAndBrokenArchiveIsDropped()
        {
            // Nothing has been published yet, so the first file requested fails with the server's
            // 404.
            var missing = await Assert.ThrowsAsync<Exception>(() => Run("ru"));
            Assert.StartsWith("Не удалось скачать jre-full.zip.", missing.Message);
            Assert.Contains("404", missing.Message);

            // 4096 random bytes are not a valid zip, so downloading succeeds but unpacking fails.
            File.WriteAllBytes(Path.Combine(mirror.Folder("com"), "jre-full.zip"), Bytes(4096, 4));
            var broken = await Assert.ThrowsAsync<Exception>(() => Run("ru"));
            Assert.StartsWith("Архив повреждён", broken.Message);
            Assert.False(File.Exists(Path.Combine(basePath, "java-temp.zip")));

            mirror.Clear();
            Publish("com");
            // Java installs this time, and only the assets archive is broken.
            File.WriteAllBytes(Path.Combine(mirror.Folder("com"), "assets.zip"), Bytes(4096, 5));
            broken = await Assert.ThrowsAsync<Exception>(() => Run("ru"));
            Assert.StartsWith("Архив повреждён", broken.Message);
            mirror.Clear();
            Publish("com");
            asked.Clear();
            await Run("ru");
            // Java is already installed from the previous run, so only the assets question comes.
            Assert.Equal(new[] { AssetsTitle }, asked);
            Assert.True(File.Exists(Path.Combine(AssetsPath, "indexes", "1.json")));
        }
    }
}
