/*
 * Creates an empty file with a random name in the given directory, the system temp folder by
 * default, as soon as it is constructed. It deletes the file on Dispose or otherwise from the
 * finalizer. Deletion errors are swallowed and FilePath becomes null, so a second delete does
 * nothing.
 */
using System;
using System.IO;

namespace SourceTreeShared
{
    public class TempFile : IDisposable
    {
        public TempFile() : this(Path.GetTempPath())
        {
        }

        public TempFile(string directory)
        {
            Create(Path.Combine(directory, Path.GetRandomFileName()));
        }

        ~TempFile()
        {
            Delete();
        }

        public void Dispose()
        {
            Delete();
            GC.SuppressFinalize(this);
        }

        public string FilePath { get; private set; }

        private void Create(string path)
        {
            FilePath = path;
            // Ensure the file is created
            using(File.Create(FilePath))
            {};
        }

        private void Delete()
        {
            if (FilePath == null)
                return;

            try { File.Delete(FilePath); }
            catch (Exception) { }
            FilePath = null;
        }
    }
}
