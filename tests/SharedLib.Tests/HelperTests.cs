/*
 * Tests the smaller helpers, each in its own temporary data folder. They cover country names
 * mapped to ISO codes, the current country taken from the thread culture, the
 * one-line-per-exception message format, timestamped log lines, log roll-over past one megabyte,
 * temporary files and creation of the data folder on first read.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using Xunit;

namespace SourceTreeShared.Tests
{
    public class HelperTests : DataFolderTest
    {
        [Fact]
        public void CountriesMapNamesToIsoCodesAndCurrentCountryFollowsCulture()
        {
            Assert.Equal("US", CountryHelper.GetCountries()["United States"]);

            // The culture belongs to the thread, so finally restores it even when an assert fails,
            // keeping later tests on the old culture.
            CultureInfo previous = Thread.CurrentThread.CurrentCulture;
            try
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                Assert.Equal("DE", CountryHelper.GetCurrentCountryCode());
                // The invariant culture has no country, so the expected code is null, not empty.
                Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
                Assert.Null(CountryHelper.GetCurrentCountryCode());
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = previous;
            }
        }

        [Fact]
        public void FullExceptionMessageHasALinePerException()
        {
            var e = new InvalidOperationException("outer", new ArgumentException("inner"));

            // Each exception in the InnerException chain gets one line of full type name, ": ",
            // and message, outer first, each line ended by "\n".
            Assert.Equal("System.InvalidOperationException: outer\nSystem.ArgumentException: inner\n",
                DebugTools.FullExceptionMessage(e));
        }

        [Fact]
        public void LogLinesAreTimestamped()
        {
            // The listener is disposed before the file is read, so its text is written out and the
            // file released.
            using (var listener = LogHelper.GetLoggingTraceListener(Folder, "test.log"))
            {
                listener.WriteLine("hello");
            }

            // A line reads as year-month-day, 'T', hour:minute:second, then ": " and the text.
            Assert.Matches(@"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d: hello$", File.ReadAllLines(Path.Combine(Folder, "test.log"))[0]);
        }

        [Fact]
        public void LogOverOneMegabyteRollsOverToDotOne()
        {
            string log = Path.Combine(Folder, "test.log");
            // 1048577 bytes is one byte over 1024 × 1024, so opening a listener must roll the log.
            // The 5-byte "older" file at ".1" has to be replaced by the full old log.
            File.WriteAllBytes(log, new byte[1048577]);
            File.WriteAllText(log + ".1", "older");

            LogHelper.GetLoggingTraceListener(Folder, "test.log").Dispose();

            Assert.Equal(1048577, new FileInfo(log + ".1").Length);
        }

        [Fact]
        public void TempFileIsCreatedInFolderAndDeletedOnDispose()
        {
            string path;
            // The file exists in the given folder only while the TempFile is alive, and disposing
            // it deletes the file.
            using (var temp = new TempFile(Folder))
            {
                path = temp.FilePath;
                Assert.True(File.Exists(path));
                Assert.Equal(Folder, Path.GetDirectoryName(path));
            }

            Assert.False(File.Exists(path));
        }

        [Fact]
        public void DataFolderIsCreatedOnFirstRead()
        {
            string folder = Path.Combine(Folder, "new");
            // The folder does not exist yet, and reading the property back is expected to create
            // it.
            UserDataHelper.ApplicationDataFolder = folder;

            Assert.True(Directory.Exists(UserDataHelper.ApplicationDataFolder));
        }
    }
}
