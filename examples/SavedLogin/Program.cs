/*
 * Command-line example that stores a default user for a remote URL's host and a password for the
 * URL, then reads them back. It prints the user, whether the password came back unchanged, each
 * saved host and user pair, and the log file path. It needs exactly four arguments and sends Trace
 * output to a log listener.
 */
using System;
using System.Diagnostics;

namespace SourceTreeShared.Example
{
    /// <summary>
    /// Saves a user and password for a remote URL as SourceTree does, then reads them back from the data folder
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            // A wrong argument count prints the usage and returns 1. Every other path returns 0,
            // even when no details are found.
            if (args.Length != 4)
            {
                Console.WriteLine("usage: SavedLogin.exe <remote url> <user> <password> <data folder>");
                return 1;
            }
            string url = args[0], user = args[1], password = args[2];

            // The data folder is set before anything is logged, saved or read, so the run works
            // against the folder given as the fourth argument.
            UserDataHelper.ApplicationDataFolder = args[3];
            Trace.Listeners.Add(LogHelper.GetLoggingTraceListener());
            // AutoFlush writes each Trace line out at once instead of leaving it buffered in the
            // listener.
            Trace.AutoFlush = true;
            // Only the user and URL go to the trace; the password stays out of it.
            Trace.WriteLine(string.Format("Saving user '{0}' and password for '{1}'", user, url));

            string host = AuthenticationHelper.GetHostnameFromUri(url);
            AuthenticationHelper.SaveDefaultUserForHost(host, user);
            AuthenticationHelper.SavePasswordForUrl(url, user, AuthenticationHelper.StringToSecureString(password));
            // Clearing the saved settings before the read-back makes the lookup start over instead
            // of reusing what the saves just set up.
            AuthenticationHelper.ClearAllSavedSettings();

            AuthenticationDetails auth = AuthenticationHelper.GetAuthenticationDetailsForUri(url);
            if (!auth.Success)
            {
                Console.WriteLine("No authentication details found for '{0}'", url);
                return 0;
            }
            Console.WriteLine("Host: {0}", host);
            Console.WriteLine("User: {0}", auth.User);
            // This prints only whether the stored password equals the one given, so the password
            // itself is never shown.
            Console.WriteLine("Password matches: {0}", AuthenticationHelper.SecureStringToString(auth.Password) == password);
            foreach (HostUsernameDetails saved in AuthenticationHelper.GetSavedPasswordsAvailable())
            {
                Console.WriteLine("Saved password: {0} on {1}", saved.Username, saved.Host);
            }
            Console.WriteLine("Log file: {0}", LogHelper.LogFileName());
            return 0;
        }
    }
}
