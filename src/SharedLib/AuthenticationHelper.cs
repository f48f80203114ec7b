/*
 * Keeps two small per-user stores on disk: default usernames keyed by host, and passwords keyed by
 * "user@host". Each store is cached in a static dictionary and written as alternating key and
 * value lines. The URL-level methods first derive a host (with any non-default port) and a user,
 * using System.Uri and then regex fallbacks. They then call the host-level methods, which build a
 * lowercased key and go through GetPassword/SetPassword or GetDefaultUser/SetDefaultUser. Every
 * read or write reloads a cache that is null or older than its file's last-write time, and each
 * entry change rewrites the whole file. Each store has its own lock, and its cache is shared
 * whatever folder argument is passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security;
using System.IO;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Linq.Expressions;

namespace SourceTreeShared
{
    /// <summary>
    /// Host and user pair returned by the listing methods; entries built from saved passwords come
    /// back lowercased and can have a null Username (key without a user) or a null Host (key ending
    /// in '@').
    /// </summary>
    public class HostUsernameDetails
    {
        public string Host { get; set; }
        public string Username { get; set; }
    }

    /// <summary>
    /// Can store host/user key pairs, and user-specific passwords
    /// </summary>
    public static class AuthenticationHelper
    {

        /// <summary>
        /// Guards _encryptedPasswords and _passwordFileTimestamp; Monitor locks are re-entrant, so
        /// LoadPasswords and SavePasswords can take it again while GetPassword or SetPassword
        /// already hold it.
        /// </summary>
        private static readonly object _passwordLock = new object();
        /// <summary>
        /// Same role for _defaultUsernames and _defaultUserFileTimestamp; no method holds both
        /// locks at once.
        /// </summary>
        private static readonly object _defaultUserLock = new object();

        /// <summary>
        /// File names joined to the folder argument, or to UserDataHelper.ApplicationDataFolder
        /// when the folder is null.
        /// </summary>
        private const string PasswordFile = "passwd";
        private const string UserHostFile = "userhosts";

        /// <summary>
        /// Null until the first successful load and again after ClearAllSavedSettings, and null
        /// makes the next access reload from disk. Keys are lowercased user@host strings and values
        /// are base-64 DPAPI blobs.
        /// </summary>
        private static Dictionary<string, string> _encryptedPasswords;
        /// <summary>
        /// Lowercased host, possibly with ":port", mapped to the username last saved for it.
        /// </summary>
        private static Dictionary<string, string> _defaultUsernames;
        /// <summary>
        /// Last-write time of the password file, recorded after each load or save; a later time on
        /// disk marks the cache stale.
        /// </summary>
        private static DateTime _passwordFileTimestamp;
        private static DateTime _defaultUserFileTimestamp;

        /// <summary>
        /// Extract the host part of a URI / URL
        /// Will not be necessarily the same as user@host since it may not 
        /// contain a username
        /// </summary>
        /// <param name="uri"></param>
        /// <returns></returns>
        public static string GetHostnameFromUri(string uri)
        {
            string host = null;
            // use .net uri parsing first; this will throw if no scheme is present, so fall back to regex
            try
            {
                Uri sshUri = new Uri(uri, UriKind.Absolute);
                host = sshUri.Host;
                if (!string.IsNullOrEmpty(host))
                {
                    // .DefaultPort is set to the scheme's default port when unspecified
                    // so isn't tremendously useful.
                    // Here we add the port back if it was given and non-default
                    if (!sshUri.IsDefaultPort)
                        host = string.Format("{0}:{1}", host, sshUri.Port);
                }
            }
            catch (Exception)
            {
                host = null;
            }

            // Reached when parsing threw or found no host; the regex fallback may still return
            // null.
            if (string.IsNullOrEmpty(host))
            {
                host = ParseHostFromUrl(uri);
            }
            return host;
        }

        /// <summary>
        /// Extract the username from the supplied URL if possible
        /// </summary>
        /// <param name="uri"></param>
        /// <returns></returns>
        public static string GetUsernameFromUri(string uri)
        {
            string result = null;
            // Try .net uri parsing first; the uri might not be fully-qualified, in which case fall back to regex
            try
            {
                Uri theUri = new Uri(uri, UriKind.Absolute);
                result = theUri.UserInfo.Split(':')[0];
            }
            catch (Exception)
            {
                // Fall back to regex, might not be fully-qualified as absolute URI
            }
            if (string.IsNullOrEmpty(result))
            {
                string workingUri = uri;
                // Strips one known scheme prefix so the pattern below sees "user[:pass]@host...";
                // other schemes are left in place.
                if (workingUri.StartsWith("https://", StringComparison.InvariantCultureIgnoreCase))
                {
                    workingUri = workingUri.Substring(8);
                }
                else if (workingUri.StartsWith("http://", StringComparison.InvariantCultureIgnoreCase))
                {
                    workingUri = workingUri.Substring(7);
                }
                else if (workingUri.StartsWith("ssh://", StringComparison.InvariantCultureIgnoreCase))
                {
                    workingUri = workingUri.Substring(6);
                }

                MatchCollection mcUserFromHost = Regex.Matches(workingUri, "^(\\S+?)(:\\S+)?@.*$");
                if (mcUserFromHost.Count > 0 && mcUserFromHost[0].Groups.Count >= 2)
                {
                    result = mcUserFromHost[0].Groups[1].Value;
                }
            }

            // Last resort: the default user stored for this URL's host, tried first with any port
            // and then without it.
            if (string.IsNullOrEmpty(result))
            {
                // No explicit user, can we derive / infer from host in url?
                string host = GetHostnameFromUri(uri);
                result = GetUsernameFromHost(host);
            }

            return result;
        }

        /// <summary>
        /// Fetch the last username for a host
        /// </summary>
        /// <returns></returns>
        public static string GetUsernameFromHost(string host)
        {
            return GetUsernameFromHost(null, host);
        }
        /// <summary>
        /// Fetch the last username for a host
        /// </summary>
        /// <returns></returns>
        public static string GetUsernameFromHost(string folder, string host)
        {
            string username = null;
            // An empty host returns null without touching the store, which also keeps
            // GetDefaultUser from lowercasing a null key.
            if (!string.IsNullOrEmpty(host))
            {
                username = GetDefaultUser(folder, host);
                if (username == null)
                {
                    // No default user for exact host, try stripping port
                    MatchCollection mcStripPort = Regex.Matches(host, "^([^:]+):\\d+$");
                    if (mcStripPort.Count > 0 && mcStripPort[0].Groups.Count > 1)
                    {
                        string hostWithoutPort = mcStripPort[0].Groups[1].Value;
                        username = GetDefaultUser(folder, hostWithoutPort);
                    }
                }
                return username;
            }
            return null;
        }

        /// <summary>
        /// From an http or ssh url, extract the username and password
        /// </summary>
        /// <param name="urlString"></param>
        /// <returns></returns>
        public static AuthenticationDetails GetAuthenticationDetailsForUri(string urlString)
        {
            // Starts with Success false and a null User and Password; an empty URL returns it
            // unchanged.
            AuthenticationDetails auth = new AuthenticationDetails();
            if (string.IsNullOrEmpty(urlString))
            {
                return auth;
            }

            auth.User = GetUsernameFromUri(urlString);
            if (!string.IsNullOrEmpty(auth.User))
            {
                // The lookup uses the same host, including any non-default port, so a password
                // saved for the same user on another port is not found.
                auth.Password = GetPasswordForUserAndUri(auth.User, urlString);
            }
            // A stored entry that fails to decrypt comes back as an empty, non-null SecureString,
            // so it still sets Success here.
            if (!string.IsNullOrEmpty(auth.User) && auth.Password != null)
            {
                auth.Success = true;
            }

            return auth;
        }


        /// <summary>
        /// Fetch password for a given url
        /// </summary>
        /// <param name="user"></param>
        /// <param name="urlString"></param>
        /// <returns></returns>
        public static SecureString GetPasswordForUserAndUri(string user, string urlString)
        {
            // All our password on disk are keyed to host/user
            string host = GetHostnameFromUri(urlString);
            if (!string.IsNullOrEmpty(host))
            {
                return GetPasswordForHost(host, user);
            }

            // Can't determine host? Nothing to do
            return null;
        }

        public static void SaveDefaultUserForHost(string host, string user)
        {
            SaveDefaultUserForHost(null, host, user);
        }
        public static void SaveDefaultUserForHost(string folder, string host, string user)
        {
            // An empty host or user is ignored and nothing is written.
            if (!string.IsNullOrEmpty(host) && !string.IsNullOrEmpty(user))
            {
                SetDefaultUser(folder, host, user);
            }
        }

        public static void DeleteDefaultUserForHost(string host)
        {
            DeleteDefaultUserForHost(null, host);
        }
        public static void DeleteDefaultUserForHost(string folder, string host)
        {
            // A stale cache is reloaded first so the rewrite below keeps entries another process
            // saved since the last load. host must not be null because it is lowercased to form
            // the key, and removing an absent key still rewrites the file.
            lock (_defaultUserLock)
            {
                if (IsDefaultUsersListOutOfDate(folder))
                {
                    LoadDefaultUsers(folder);
                }
                if (_defaultUsernames == null)
                    return;
                string key = host.ToLower();
                _defaultUsernames.Remove(key);
                SaveDefaultUsers(folder);
            }
        }

        private static string ParseHostFromUrl(string url)
        {
            // Note we only use this when not fully-qualified, so inherently some of these cases are guesses
            // in the case there is no protocol, we can not properly distinguish between a username and host portion
            // e.g. mycomputer:myfolder is a host of 'mycomputer' while MYDOMAIN:myuser is a username of 'MYDOMAIN'.

            string host = null;
            MatchCollection mc = Regex.Matches(url, "^((http[s]?|ftp|ssh):\\/)?\\/?([^:\\/\\s]+)(:([^\\/]*))?((\\/\\w+)*\\/)([\\w\\-\\.]+[^#?\\s]+)(\\?([^#]*))?(#(.*))?$");
            if (mc.Count > 0 && mc[0].Groups.Count >= 4)
            {
                host = mc[0].Groups[3].Value;
            }
            // For input without a scheme, the user@host:path form replaces the first result; for
            // the example above this gives example.com.
            if (!Regex.IsMatch(url, "^(http[s]?|ftp|ssh):"))
            {
                // SSH-style @ first
                mc = Regex.Matches(url, "^([^@]+)@([^:\\/\\s]+)(:([\\/])?)(.*)$");
                if (mc.Count > 0 && mc[0].Groups.Count >= 3)
                {
                    host = mc[0].Groups[2].Value;
                }
                // Only reached when neither earlier pattern matched. mycomputer:myfolder has no
                // "/" or "@", so it yields mycomputer, while a bare name with no ":" stays null.
                if (host == null)
                {
                    // Then host:path style
                    mc = Regex.Matches(url, "^([^:\\/\\s]+)(:([\\/])?)(.*)$");
                    if (mc.Count > 0 && mc[0].Groups.Count >= 2)
                    {
                        host = mc[0].Groups[1].Value;
                    }
                }
            }
            return host;
        }

        /// <summary>
        /// Save a password for a given url
        /// </summary>
        /// <param name="url"></param>
        /// <param name="user"></param>
        /// <param name="password"></param>
        public static void SavePasswordForUrl(string url, string user, SecureString password)
        {
            // Does nothing when url, user or the derived host is empty; a null password here
            // removes the entry, as in SetPassword.
            if (!string.IsNullOrEmpty(url) && !string.IsNullOrEmpty(user))
            {
                // Passwords are just stored by the host name, so we must name them the same regardless
                // of save context
                string host = GetHostnameFromUri(url);
                if (!string.IsNullOrEmpty(host))
                {
                    SavePasswordForHost(host, user, password);
                }
            }
        }

        public static void SavePasswordForHost(string host, string user, SecureString password)
        {
            SavePasswordForHost(null, host, user, password);
        }
        public static void SavePasswordForHost(string folder, string host, string user, SecureString password)
        {
            if (!string.IsNullOrEmpty(host) && !string.IsNullOrEmpty(user))
            {
                SetPasswordForHost(folder, host, user, password);
            }
        }

        /// <summary>
        /// Delete a password for a given url
        /// </summary>
        /// <param name="url"></param>
        public static void DeletePasswordForUrl(string url)
        {
            if (!string.IsNullOrEmpty(url))
            {
                string host = GetHostnameFromUri(url);
                string username = GetUsernameFromUri(url);

                // For usernameless urls we need to look up the username from context
                if (string.IsNullOrEmpty(username))
                {
                    username = GetUsernameFromHost(host);
                }
                if (!string.IsNullOrEmpty(host) && !string.IsNullOrEmpty(username))
                {
                    // Removes only the password stored under "user@host"; the default-user entry
                    // for the host is kept.
                    DeletePasswordForHost(host, username);
                }
            }
        }
        public static void DeletePasswordForHost(string host, string user)
        {
            DeletePasswordForHost(null, host, user);
        }
        // Setting a null password removes the entry
        public static void DeletePasswordForHost(string folder, string host, string user)
        {
            if (!string.IsNullOrEmpty(host) && !string.IsNullOrEmpty(user))
            {
                SetPasswordForHost(folder, host, user, null);
            }
        }

        // Passwords are protected with the Data Protection API for the current user and stored as base-64
        private static readonly byte[] _passwordSalt = Encoding.Unicode.GetBytes("We love salting passwords");

        public static string EncryptString(SecureString input)
        {
            // DPAPI with CurrentUser scope ties the blob to this Windows user account, and
            // _passwordSalt, passed as entropy, must be the same when unprotecting. A null input
            // is encrypted as an empty string.
            var encryptedData = ProtectedData.Protect(
                Encoding.Unicode.GetBytes(SecureStringToString(input)),
                _passwordSalt,
                DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(encryptedData);
        }

        public static SecureString DecryptString(string encryptedData)
        {
            try
            {
                // Invalid base-64, a blob protected by another user or different entropy all
                // throw; each such failure yields an empty, non-null SecureString, which callers
                // cannot tell from a stored empty password.
                var decryptedData = ProtectedData.Unprotect(
                    Convert.FromBase64String(encryptedData),
                    _passwordSalt,
                    DataProtectionScope.CurrentUser);
                return StringToSecureString(Encoding.Unicode.GetString(decryptedData));
            }
            catch
            {
                return new SecureString();
            }
        }

        // Converts a SecureString to a plain unicode string, zeroing the unmanaged copy afterwards
        public static string SecureStringToString(SecureString value)
        {
            // A null input gives an empty string, as does any marshalling failure caught below.
            if (value == null)
            {
                return string.Empty;
            }
            IntPtr valuePtr = IntPtr.Zero;
            try
            {
                // The returned managed string belongs to the caller and is not cleared by this
                // method; only the unmanaged buffer is zeroed.
                valuePtr = Marshal.SecureStringToGlobalAllocUnicode(value);
                return Marshal.PtrToStringUni(valuePtr);
            }
            catch (Exception)
            {
                // Conversion failures must not bring down the app
                return string.Empty;
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(valuePtr);
            }
        }
        // Converts a plain string into a read-only SecureString
        public static SecureString StringToSecureString(string input)
        {
            // input must not be null. The result is made read-only so callers cannot append to it
            // or clear it.
            SecureString result = new SecureString();
            foreach (char c in input)
            {
                result.AppendChar(c);
            }
            result.MakeReadOnly();
            return result;
        }

        // key-value store
        private static void SaveKeyValueStore(Dictionary<string, string> dict, string file)
        {
            // The temp file is in the system temp folder and is deleted when this using block
            // ends, whether or not the copy ran. A failure to create it throws out of this method,
            // unlike the failures caught below.
            using (var temp = new TempFile())
            {
                bool succeeded = false;
                try
                {
                    using (var writer = new StreamWriter(File.Create(temp.FilePath)))
                    {
                        // One line for the key, then one for the value, per entry; a key or value
                        // containing a line break would shift the pairing on the next load.
                        foreach (var kvp in dict)
                        {
                            writer.WriteLine(kvp.Key);
                            writer.WriteLine(kvp.Value);
                        }

                        // Set before the writer is disposed; a flush error on dispose still lands
                        // in the catch below and skips the copy, so the destination is overwritten
                        // only after all entries were written.
                        succeeded = true;
                    }

                    // Only copy to destination on success, otherwise don't write over existing contents on failure
                    if (succeeded)
                        File.Copy(temp.FilePath, file, true);
                }
                catch (Exception e)
                {
                    Trace.WriteLine(string.Format("Failed to save key/value store '{0}: {1}", 
                        file, DebugTools.FullExceptionMessage(e)));
                }
            }
        }

        private static Dictionary<string, string> LoadKeyValueStore(string file)
        {
            // A missing file gives an empty dictionary rather than an error; open or read failures
            // throw to the caller.
            var dict = new Dictionary<string, string>();
            if (!File.Exists(file))
                return dict;

            using (var reader = new StreamReader(File.OpenRead(file)))
            {
                while (!reader.EndOfStream)
                {
                    // Reads two lines per entry. A trailing key with no value line is stored with
                    // a null value, and a repeated key keeps its last value.
                    var key = reader.ReadLine();
                    var value = reader.ReadLine();
                    if (key != null)
                        dict[key] = value;
                }
            }

            return dict;
        }

        // Passwords
        private static void SavePasswords(string folder)
        {
            // Does nothing before the first successful load; otherwise it rewrites the whole file
            // from the cache.
            lock (_passwordLock)
            {
                if (_encryptedPasswords == null)
                    return;

                string path = Path.Combine(folder ?? UserDataHelper.ApplicationDataFolder, PasswordFile);
                try
                {
                    SaveKeyValueStore(_encryptedPasswords, path);
                    // Recording the new write time keeps IsPasswordListOutOfDate from treating
                    // this process's own save as an outside change.
                    _passwordFileTimestamp = File.GetLastWriteTime(path);
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.WriteLine(string.Format("Failed to save passwords: {0}", e.Message));
                }

            }
        }

        private static bool IsPasswordListOutOfDate(string folder)   
        {
            // Called only with _passwordLock held. A null cache always needs a load; otherwise
            // only a file newer than the recorded time counts as stale, so a deleted file leaves
            // the cached entries in use.
            if (_encryptedPasswords == null)
                return true;

            string path = Path.Combine(folder ?? UserDataHelper.ApplicationDataFolder, PasswordFile);
            if (File.Exists(path))
            {
                // Check file date
                DateTime pwdFileTime = File.GetLastWriteTime(path);
                if (pwdFileTime > _passwordFileTimestamp)
                {
                    return true;
                }
            }
            return false;
        }
        private static void LoadPasswords(string folder)
        {
            lock (_passwordLock)
            {
                string path = Path.Combine(folder ?? UserDataHelper.ApplicationDataFolder, PasswordFile);
                try
                {
                    // On failure the previous cache is left as it was; if that is null, lookups
                    // return null and SetPassword returns without writing.
                    _encryptedPasswords = LoadKeyValueStore(path);
                    _passwordFileTimestamp = File.GetLastWriteTime(path);
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.WriteLine(string.Format("Failed to load passwords: {0}", e.Message));
                }
            }

        }
        public static SecureString GetPassword(string key)
        {
            return GetPassword(null, key);
        }
        public static SecureString GetPassword(string folder, string key)
        {
            lock (_passwordLock)
            {
                if (IsPasswordListOutOfDate(folder))
                {
                    LoadPasswords(folder);
                }

                string pw;
                // Keys are lowercased on both write and read, so lookups ignore case; key must not
                // be null.
                string lkey = key.ToLower();
                if (_encryptedPasswords != null && _encryptedPasswords.TryGetValue(lkey, out pw))
                {
                    return DecryptString(pw);
                }

                // not found
                return null;
            }
        }

        public static void SetPassword(string key, SecureString pwd)
        {
            SetPassword(null, key, pwd);
        }
        public static void SetPassword(string folder, string key, SecureString pwd)
        {
            lock (_passwordLock)
            {
                if (IsPasswordListOutOfDate(folder))
                {
                    LoadPasswords(folder);
                }
                // With no cache after a failed load, nothing is written, so a failed read never
                // replaces the file with just this one entry.
                if (_encryptedPasswords == null)
                    return;

                string lkey = key.ToLower();
                // You can delete entries by supplying a null
                if (pwd == null)
                {
                    _encryptedPasswords.Remove(lkey);
                }
                else
                {
                    // Replaces any earlier password for the same key before the whole dictionary
                    // is written back.
                    _encryptedPasswords[lkey] = EncryptString(pwd);
                }

                SavePasswords(folder);
            }
        }

        public static string MakeHostUserPasswordKey(string host, string user)
        {
            // when no user we don't need a hostuser key since there's only one option
            if (!string.IsNullOrEmpty(user))
            {
                return string.Format("{0}@{1}", user, host);
            }
            return host;
        }
        private static void GetUserAndHostFromPasswordKey(string key, out string host, out string user)
        {
            int usernameEndIdx = key.LastIndexOf('@');
            if (usernameEndIdx != -1)
            {
                if (usernameEndIdx > 0)
                {
                    user = key.Substring(0, usernameEndIdx);
                }
                else
                {
                    user = null;
                }
                if (usernameEndIdx + 1 < key.Length)
                {
                    host = key.Substring(usernameEndIdx + 1);
                }
                else
                {
                    host = null;
                }
            }
            else
            {
                user = null;
                host = key;
            }
        }
        private static void SetPasswordForHost(string folder, string host, string user, SecureString pwd)
        {
            string key = MakeHostUserPasswordKey(host, user);
            SetPassword(folder, key, pwd);
        }

        public static SecureString GetPasswordForHost(string host, string user)
        {
            return GetPasswordForHost(null, host, user);
        }
        public static SecureString GetPasswordForHost(string folder, string host, string user)
        {
            string key = MakeHostUserPasswordKey(host, user);
            return GetPassword(folder, key);

        }

        public static IEnumerable<HostUsernameDetails> GetSavedPasswordsAvailable()
        {
            return GetSavedPasswordsAvailable(null);
        }
        public static IEnumerable<HostUsernameDetails> GetSavedPasswordsAvailable(string folder)
        {
            lock (_passwordLock)
            {
                if (IsPasswordListOutOfDate(folder))
                {
                    LoadPasswords(folder);
                }
                // The list is built under the lock, so callers can enumerate it after the lock is
                // released; host and user come back lowercased because the whole key was
                // lowercased when stored.
                var results = new List<HostUsernameDetails>();
                if (_encryptedPasswords != null)
                {
                    foreach (var kvp in _encryptedPasswords)
                    {
                        string key = kvp.Key;
                        string user, host;
                        GetUserAndHostFromPasswordKey(key, out host, out user);
                        var details = new HostUsernameDetails() { Host = host, Username = user };
                        results.Add(details);
                    }
                }

                return results;
            }
        }

        public static IEnumerable<HostUsernameDetails> GetDefaultUserList()
        {
            return GetDefaultUserList(null);
        }
        public static IEnumerable<HostUsernameDetails> GetDefaultUserList(string folder)
        {
            lock (_defaultUserLock)
            {
                if (IsDefaultUsersListOutOfDate(folder))
                {
                    LoadDefaultUsers(folder);
                }
                // A copy made under the lock; hosts come back lowercased and usernames as they
                // were saved.
                var results = new List<HostUsernameDetails>();
                if (_defaultUsernames != null)
                {
                    foreach (var kvp in _defaultUsernames)
                    {
                        string host = kvp.Key;
                        string user = kvp.Value;
                        var details = new HostUsernameDetails() { Host = host, Username = user };
                        results.Add(details);
                    }
                }

                return results;
            }

        }
        /// <summary>
        /// Same staleness rule as IsPasswordListOutOfDate, applied to the user-host file and its
        /// own timestamp.
        /// </summary>
        private static bool IsDefaultUsersListOutOfDate(string folder)
        {
            if (_defaultUsernames == null)
                return true;

            string path = Path.Combine(folder ?? UserDataHelper.ApplicationDataFolder, UserHostFile);
            if (File.Exists(path))
            {
                // Check file date
                DateTime userHostFileTime = File.GetLastWriteTime(path);
                if (userHostFileTime > _defaultUserFileTimestamp)
                {
                    return true;
                }
            }
            return false;
        }
        private static void SaveDefaultUsers(string folder)
        {
            lock (_defaultUserLock)
            {
                if (_defaultUsernames == null)
                    return;

                string path = Path.Combine(folder ?? UserDataHelper.ApplicationDataFolder, UserHostFile);
                try
                {
                    SaveKeyValueStore(_defaultUsernames, path);
                    // Recording the write time after the save keeps this process's own change from
                    // looking stale on the next access.
                    _defaultUserFileTimestamp = File.GetLastWriteTime(path);
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.WriteLine(string.Format("Failed to save default usernames: {0}", e.Message));
                }

            }
        }

        private static void LoadDefaultUsers(string folder)
        {
            lock (_defaultUserLock)
            {
                string path = Path.Combine(folder ?? UserDataHelper.ApplicationDataFolder, UserHostFile);
                try
                {
                    // On failure the previous cache stays; if it is null, SetDefaultUser and
                    // DeleteDefaultUserForHost return without writing.
                    _defaultUsernames = LoadKeyValueStore(path);
                    _defaultUserFileTimestamp = File.GetLastWriteTime(path);
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.WriteLine(string.Format("Failed to load default users: {0}", e.Message));
                }
            }

        }

        private static string GetDefaultUser(string folder, string key)
        {
            lock (_defaultUserLock)
            {
                if (IsDefaultUsersListOutOfDate(folder))
                {
                    LoadDefaultUsers(folder);
                }

                string username = null;
                // The lookup ignores case because keys are lowercased on both sides; key must not
                // be null.
                string lkey = key.ToLower();
                if (_defaultUsernames != null && _defaultUsernames.TryGetValue(lkey, out username))
                {
                    return username;
                }

                return null;
            }
        }

        private static void SetDefaultUser(string folder, string key, string user)
        {
            lock (_defaultUserLock)
            {
                if (IsDefaultUsersListOutOfDate(folder))
                {
                    LoadDefaultUsers(folder);
                }
                if (_defaultUsernames == null)
                    return;

                string lkey = key.ToLower();
                // Overwrites any earlier user for the host, so the store keeps only the most
                // recent name per host.
                _defaultUsernames[lkey] = user;
                SaveDefaultUsers(folder);
            }
        }

        /// <summary>
        /// Drops both in-memory caches without touching the files; the next call on either store
        /// sees a null cache and reloads from disk.
        /// </summary>
        public static void ClearAllSavedSettings()
        {
            lock (_defaultUserLock)
            {
                _defaultUsernames = null;
            }
            lock (_passwordLock)
            {
                _encryptedPasswords = null;
            }
        }
    }
}
