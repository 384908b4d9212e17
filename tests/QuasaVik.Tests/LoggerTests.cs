/*
 * Each test gets its own empty temp folder, created in the constructor and deleted in Dispose. The
 * journal test shows that a file of exactly 512 KiB survives Init, while one more character makes
 * the next Init start a fresh file that begins with the startup line.
 */
using System;
using System.IO;
using QuasaVik.Prestarter;
using Xunit;

namespace QuasaVik.Tests
{
    public class LoggerTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "quasavik-log-" + Guid.NewGuid().ToString("N"));

        public LoggerTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void JournalOverItsLimitStartsAfresh()
        {
            string journal = Path.Combine(folder, "prestarter.log");
            // 512 × 1024 = 524288 characters, which is still within the limit, so the first Init
            // keeps the old text.
            File.WriteAllText(journal, new string('a', 512 * 1024));
            Logger.Init(folder);
            Assert.StartsWith("a", File.ReadAllText(journal));

            // One more character brings the file to 524289, which is over the limit.
            File.AppendAllText(journal, "b");
            Logger.Init(folder);
            Assert.Equal(journal, Logger.Path);
            Assert.DoesNotContain("a", File.ReadAllText(journal).Substring(0, 10));
            Assert.Contains("Запуск престартера", File.ReadAllText(journal));
        }

        [Fact]
        public void DescribeJoinsTheCausesWithoutRepeats()
        {
            // The outer and middle messages are identical, so Describe keeps only one of them
            // before the arrow.
            var error = new Exception("Не удалось скачать", new Exception("Не удалось скачать", new IOException("диск полон")));

            Assert.Equal("Не удалось скачать → диск полон", Logger.Describe(error));
            Assert.Equal("неизвестная ошибка", Logger.Describe(null));
        }
    }
}
