/*
 * Resolves the per-user application data folder, a fixed subfolder of the local application data
 * folder unless a path was assigned, and builds the license and dictionary file paths from it or
 * from a folder the caller gives.
 */
using System;
using System.IO;

namespace SourceTreeShared
{
    public class UserDataHelper
    {
        static string _appDataFolder;
        public static string ApplicationDataFolder
        {
            get
            {
                // The default is computed once on first read. Every read, even after a set,
                // creates the directory if it is missing, so reading the property can throw on an
                // unwritable path.
                if (_appDataFolder == null)
                {
                    _appDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Atlassian", "SourceTree");
                }

                // Create folder if it doesn't exist
                if (!Directory.Exists(_appDataFolder))
                {
                    Directory.CreateDirectory(_appDataFolder);
                }

                return _appDataFolder;
            }
            // Assigning null brings back the default path on the next read.
            set { _appDataFolder = value; }
        }

        public static string LicenseFileName { get { return GetLicenceFilePath(null); }}
        public static string CustomDictionaryFileName { get { return GetCustomDictionaryFilePath(null); } }

        public static string GetLicenceFilePath(string folder)
        {
            return Path.Combine(folder ?? ApplicationDataFolder, "sourcetree.license");
        }


        public static string GetCustomDictionaryFilePath(string folder)
        {
            return Path.Combine(folder ?? ApplicationDataFolder, "dictionary.lex");
        }
    }
}
