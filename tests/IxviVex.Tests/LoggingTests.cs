using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace IxviVex.Tests
{
    public class LoggingTests
    {
        [Fact]
        public void LogFileIsDatedAndOldLogsAreCleanedUp()
        {
            // Each test gets its own new directory under the temp path, so files from other runs
            // cannot change what the cleanup deletes or what the assertions see.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            string old = Path.Combine(dir, "QuavoRa_20200101.log");
            File.WriteAllText(old, "old");
            // Both the write time and the creation time are set 40 days back, so the file counts
            // as older than the 30-day limit whichever of the two is checked.
            File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-40));
            File.SetCreationTimeUtc(old, DateTime.UtcNow.AddDays(-40));
            // This file is just as old but is not named after the log, so cleanup must leave it
            // alone.
            string other = Path.Combine(dir, "Other.log");
            File.WriteAllText(other, "kept");
            File.SetLastWriteTimeUtc(other, DateTime.UtcNow.AddDays(-40));
            File.SetCreationTimeUtc(other, DateTime.UtcNow.AddDays(-40));

            Logging.SetFilename(Path.Combine(dir, "QuavoRa.log"), DailyLogFiles: true);
            Logging.StartLogging(CleanUpOlderThan: 30);
            Logging.WriteLine("hello");
            Logging.EndLogging();

            // With daily files the date goes between the base name and the extension. For example,
            // QuavoRa.log on 1 May 2024 becomes QuavoRa_20240501.log.
            string today = Path.Combine(dir, "QuavoRa_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
            Assert.Equal(today, Logging.Filename);
            Assert.Contains("hello", File.ReadAllText(today));
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(other));
        }

        [Fact]
        public void ASecondRunOnTheSameDayKeepsTheDaysErrors()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            foreach (string error in new[] { "first error", "second error" })
            {
                Logging.SetFilename(Path.Combine(dir, "QuavoRa.log"), DailyLogFiles: true);
                Logging.StartLogging();
                Logging.WriteError(error);
                Logging.EndLogging();
            }

            // Errors go to their own daily file, with _Errors before the extension. It must hold
            // both runs' errors, so the second run adds to the file rather than replacing it.
            string errors = File.ReadAllText(Path.Combine(dir, "QuavoRa_" + DateTime.Now.ToString("yyyyMMdd") + "_Errors.log"));
            Assert.Contains("first error", errors);
            Assert.Contains("second error", errors);
        }

        [Fact]
        public void CreateZipAddsEachFileByName()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            string a = Path.Combine(dir, "a.txt"), b = Path.Combine(dir, "b.txt");
            File.WriteAllText(a, "A");
            File.WriteAllText(b, "B");
            // Entries are named by the bare file name, not by the full path they were read from.
            string zip = ZipFiles.CreateZip(Path.Combine(dir, "files.zip"), new[] { a, b });
            using (ZipArchive archive = ZipFile.OpenRead(zip))
                Assert.Equal(new[] { "a.txt", "b.txt" }, archive.Entries.Select(e => e.FullName).OrderBy(n => n));
        }
    }
}
