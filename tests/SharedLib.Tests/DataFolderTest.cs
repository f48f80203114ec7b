using System;
using System.IO;
using Xunit;

// AuthenticationHelper caches its stores in static fields, so the tests must not run side by side
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SourceTreeShared.Tests
{
    /// <summary>
    /// Gives each test a fresh temporary folder as the application data folder, with the cached stores cleared
    /// </summary>
    public abstract class DataFolderTest : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own random folder.
        /// </summary>
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        protected DataFolderTest()
        {
            Directory.CreateDirectory(Folder);
            UserDataHelper.ApplicationDataFolder = Folder;
            // Clearing the caches keeps stores loaded from a previous test's folder from leaking
            // into this one.
            AuthenticationHelper.ClearAllSavedSettings();
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }
}
