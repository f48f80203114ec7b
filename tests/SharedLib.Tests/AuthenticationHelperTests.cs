/*
 * Tests AuthenticationHelper against a fresh data folder per test: reading host and user from
 * remote URLs, falling back to a default user saved per host, and saving, reading and deleting
 * passwords. Two tests save, clear the cached settings, then lock "userhosts" or "passwd" with
 * FileShare.None. While the lock is held, a read must find nothing and a save must not overwrite
 * the file. Once the lock is released, the earlier data must still be there. The clear has to come
 * before the lock so that the locked read reaches the file.
 */
using System.IO;
using Xunit;

namespace SourceTreeShared.Tests
{
    public class AuthenticationHelperTests : DataFolderTest
    {
        [Fact]
        public void HostIsReadFromRemoteUrls()
        {
            // The expected host keeps the port of an https URL. For the scp-style forms it is the
            // name before ':', with any "git@" dropped.
            Assert.Equal("example.com:8443", AuthenticationHelper.GetHostnameFromUri("https://example.com:8443/alice/repo.git"));
            Assert.Equal("bitbucket.org", AuthenticationHelper.GetHostnameFromUri("git@bitbucket.org:alice/repo.git"));
            Assert.Equal("myhost", AuthenticationHelper.GetHostnameFromUri("myhost:repo/path.git"));
        }

        [Fact]
        public void UserIsReadFromRemoteUrlOrDefaultUserForHost()
        {
            // A user written in the URL wins: "bob" from "bob:pw@", and "git" from the scp-style
            // "git@".
            Assert.Equal("bob", AuthenticationHelper.GetUsernameFromUri("https://bob:pw@github.com/x/y.git"));
            Assert.Equal("git", AuthenticationHelper.GetUsernameFromUri("git@bitbucket.org:alice/repo.git"));

            // With no user in the URL, the default saved for the host is used. Saved as
            // "example.com", it still matches a URL whose host part is "example.com:8443", so the
            // port takes no part in the match.
            AuthenticationHelper.SaveDefaultUserForHost("example.com", "carol");
            Assert.Equal("carol", AuthenticationHelper.GetUsernameFromUri("https://example.com:8443/x/y.git"));
        }

        [Fact]
        public void PasswordSavedForUserIsFoundForUrlWithPasswordInIt()
        {
            // The password is saved by host and user only. The lookup takes "github.com" and "bob"
            // from the URL, and the "pw" inside the URL does not replace the saved "s3cret".
            AuthenticationHelper.SavePasswordForHost("github.com", "bob", AuthenticationHelper.StringToSecureString("s3cret"));

            var auth = AuthenticationHelper.GetAuthenticationDetailsForUri("https://bob:pw@github.com/x/y.git");

            Assert.True(auth.Success);
            Assert.Equal("s3cret", AuthenticationHelper.SecureStringToString(auth.Password));
        }

        [Fact]
        public void DefaultUserPerHostIsSavedReadAndDeleted()
        {
            // The host is saved in mixed case to show later that lookups ignore case.
            AuthenticationHelper.SaveDefaultUserForHost(Folder, "Bitbucket.org", "alice");
            AuthenticationHelper.ClearAllSavedSettings();
            // This lock is taken after the clear, so the next read and write must go to a file
            // they cannot open.
            using (File.Open(Path.Combine(Folder, "userhosts"), FileMode.Open, FileAccess.Read, FileShare.None))
            {
                // a locked file gives no user, and a change while locked doesn't overwrite it
                Assert.Null(AuthenticationHelper.GetUsernameFromHost(Folder, "bitbucket.org"));
                AuthenticationHelper.SaveDefaultUserForHost(Folder, "example.com", "carol");
            }

            // The saved user appears as a whole line of the file. The host is found as
            // "BITBUCKET.ORG" and listed as "bitbucket.org".
            Assert.Contains("alice", File.ReadAllLines(Path.Combine(Folder, "userhosts")));
            Assert.Equal("alice", AuthenticationHelper.GetUsernameFromHost(Folder, "BITBUCKET.ORG"));
            // A single entry shows that the save of "carol" made under the lock left nothing
            // behind.
            var entry = Assert.Single(AuthenticationHelper.GetDefaultUserList(Folder));
            Assert.Equal("bitbucket.org", entry.Host);

            AuthenticationHelper.DeleteDefaultUserForHost(Folder, "bitbucket.org");
            Assert.Null(AuthenticationHelper.GetUsernameFromHost(Folder, "bitbucket.org"));
        }

        [Fact]
        public void PasswordIsSavedEncryptedReadBackAndDeleted()
        {
            const string url = "https://alice@bitbucket.org/alice/repo.git";
            // The password is saved for the URL and its user. The listing later reports it as host
            // "bitbucket.org" and user "alice".
            AuthenticationHelper.SavePasswordForUrl(url, "alice", AuthenticationHelper.StringToSecureString("s3cret"));
            AuthenticationHelper.ClearAllSavedSettings();
            // While "passwd" is locked, no details are returned, and the "github.com" save is
            // lost.
            using (File.Open(Path.Combine(Folder, "passwd"), FileMode.Open, FileAccess.Read, FileShare.None))
            {
                Assert.False(AuthenticationHelper.GetAuthenticationDetailsForUri(url).Success);
                AuthenticationHelper.SavePasswordForHost("github.com", "bob", AuthenticationHelper.StringToSecureString("pw"));
            }

            var auth = AuthenticationHelper.GetAuthenticationDetailsForUri(url);
            Assert.True(auth.Success);
            Assert.Equal("s3cret", AuthenticationHelper.SecureStringToString(auth.Password));
            // The file's text does not contain the plain password.
            Assert.DoesNotContain("s3cret", File.ReadAllText(Path.Combine(Folder, "passwd")));
            // Exactly one entry also proves that the save made under the lock was dropped.
            var saved = Assert.Single(AuthenticationHelper.GetSavedPasswordsAvailable());
            Assert.Equal(new[] { "bitbucket.org", "alice" }, new[] { saved.Host, saved.Username });

            AuthenticationHelper.DeletePasswordForUrl(url);
            Assert.False(AuthenticationHelper.GetAuthenticationDetailsForUri(url).Success);

            // A user name containing '@' is kept whole in the listing, so the host and user split
            // does not cut at that '@'.
            AuthenticationHelper.SavePasswordForHost("bitbucket.org", "alice@example.com", AuthenticationHelper.StringToSecureString("s3cret"));
            saved = Assert.Single(AuthenticationHelper.GetSavedPasswordsAvailable());
            Assert.Equal(new[] { "bitbucket.org", "alice@example.com" }, new[] { saved.Host, saved.Username });
        }

        [Fact]
        public void MissingOrForeignDataGivesNoPassword()
        {
            // An empty URL gives an unsuccessful result.
            Assert.False(AuthenticationHelper.GetAuthenticationDetailsForUri("").Success);
            // Foreign data passed to DecryptString gives a zero-length result instead of a
            // password.
            Assert.Equal(0, AuthenticationHelper.DecryptString("bm90IGVuY3J5cHRlZA==").Length);
        }
    }
}
