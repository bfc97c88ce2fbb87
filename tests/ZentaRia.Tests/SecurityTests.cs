/*
 * Runs the security module's users, accounts and permissions against the live database, with the
 * constructor running Bootstrapper before each test so the module's tables exist. Unique gives
 * each test its own names, so rows from earlier runs cannot match. The user-file test also stores
 * content through the storage provider's FTP backend.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using ZentaRia.Data.ContentObjects;
using ZentaRia.Data.ModuleManager;
using ZentaRia.Security;
using ZentaRia.Storage;

namespace ZentaRia.Tests
{
    /// <summary>The security module after Bootstrapper.Run, on the SQL Server stand-in and the FTP server of test.sh.</summary>
    public class SecurityTests
    {
        public SecurityTests()
        {
            new Bootstrapper().Run();
        }

        /// <summary>
        /// "u" plus 12 hex digits keeps each name unique while the string stays short.
        /// </summary>
        private static string Unique()
        {
            return "u" + Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        [Fact]
        public void UsersRegisterLoadAndLogIn()
        {
            var local = Unique();
            // The nickname is taken from the email's local part. A second user with the same local
            // part gets "1" appended. Lookups by nickname or email ignore case, and Validate
            // returns null for a wrong password or an unknown user.
            var user = new GardeniaIdentity(local + "@example.org", "secret");
            Assert.Equal(local, user.Name);
            Assert.True(user.Save());
            Assert.NotNull(user.UserGuid);
            Assert.Equal(local + "1", new GardeniaIdentity(local + "@example.net", "other").Name);

            Assert.Equal(user.Email, new GardeniaIdentity(user.UserGuid.Value).Email);
            Assert.Equal(user.UserGuid, new GardeniaIdentity(local.ToUpper()).UserGuid);
            Assert.Equal(user.UserGuid, new GardeniaIdentity(local.ToUpper() + "@EXAMPLE.ORG").UserGuid);
            Assert.Null(new GardeniaIdentity(Unique()).UserGuid);

            Assert.Equal(user.UserGuid, GardeniaIdentity.Validate(local, "secret").UserGuid);
            Assert.Null(GardeniaIdentity.Validate(local, "wrong"));
            Assert.Null(GardeniaIdentity.Validate(Unique(), "secret"));
            Assert.True(GardeniaIdentity.ExistsEmail(local + "@EXAMPLE.org"));
            Assert.True(GardeniaIdentity.ExistsNickname(local));
            Assert.False(GardeniaIdentity.ExistsEmail(local + "@example.net"));
        }

        [Fact]
        public void UserWithoutPasswordCannotLogInUntilOneIsSet()
        {
            var local = Unique();
            // A user saved without a password has an empty EncPwd and cannot log in until Password
            // is set and saved again.
            var user = new GardeniaIdentity { Email = local + "@example.org", Name = local };
            Assert.True(user.Save());

            Assert.Null(GardeniaIdentity.Validate(local, "chosen"));
            Assert.Empty(new GardeniaIdentity(user.UserGuid.Value).EncPwd);
            user.Password = "chosen";
            Assert.True(user.Save());
            Assert.Equal(user.UserGuid, GardeniaIdentity.Validate(local, "chosen").UserGuid);
            Assert.Null(GardeniaIdentity.Validate(local, "another"));
        }

        [Fact]
        public void UsersAreFoundByCriteriaRoleAndPage()
        {
            var family = Unique();
            // With i from 0 to 4, users 0, 2 and 4 are editors, giving 3. Every user also gets the
            // role "a;b", which contains the list separator.
            for (var i = 0; i < 5; i++)
            {
                var user = new GardeniaIdentity(string.Format("{0}{1}@example.org", Unique(), i), "pw") { LastName = family };
                user.Roles = new List<string> { i % 2 == 0 ? "editor" : "reader", "a;b" };
                user.Save();
            }

            // There are 5 matches at 2 per page, so 3 pages, and page 1 holds 2 users while page 3
            // holds 1. The two pages share no user.
            var firstPage = GardeniaIdentity.Find(family, 1, 2);
            Assert.Equal(5, firstPage.Count);
            Assert.Equal(3, firstPage.TotalPages);
            Assert.Equal(2, firstPage.Result.Length);
            var lastPage = GardeniaIdentity.Find(family, 3, 2);
            Assert.Single(lastPage.Result);
            Assert.Empty(firstPage.Select(u => u.Email).Intersect(lastPage.Select(u => u.Email)));

            var editors = GardeniaIdentity.Find(family, "editor", 1, 10);
            Assert.Equal(3, editors.Count);
            Assert.All(editors, u => Assert.Equal(new[] { "editor", "a;b" }, u.Roles));
            Assert.True(new GardeniaPrincipal(editors.First()).IsInRole("a;b"));
            Assert.False(new GardeniaPrincipal(editors.First()).IsInRole("reader"));
            Assert.False(new GardeniaPrincipal(new GardeniaIdentity()).IsInRole("editor"));
            // "a" matches no one, so roles are compared as whole values, not as parts of "a;b".
            Assert.Equal(0, GardeniaIdentity.Find(family, "a", 1, 10).Count);
        }

        [Fact]
        public void UserFileIsStoredByFtpAndReplaced()
        {
            var user = new GardeniaIdentity(Unique() + "@example.org", "pw");
            // Deleting the local copy, named by FileId, forces the reload to fetch the content
            // from storage. Saving new content is expected to remove the previously stored file.
            user.SetContent("first text", "a.txt", "text/plain", Encoding.UTF8);
            Assert.True(user.Save());
            var first = user.FileId.Value;
            File.Delete(Path.Combine("/tmp/zentaria/tmp", first.ToString()));

            var reloaded = new GardeniaIdentity(user.UserGuid.Value);
            Assert.Equal("a.txt", reloaded.Filename);
            Assert.Equal(Encoding.UTF8.WebName, reloaded.ContentEncoding.WebName);
            Assert.Equal("first text", reloaded.GetString());

            reloaded.SetContent("second text", "b.txt", "text/plain", Encoding.UTF8);
            Assert.True(reloaded.Save());
            Assert.False(StorageBootstrapper.Instance.Provider.CreateMain(first.ToString()).Exists);
            Assert.Equal("second text", new GardeniaIdentity(user.UserGuid.Value).GetString());
        }

        [Fact]
        public void AccountsAreSavedFoundAndDeleted()
        {
            var owner = new GardeniaIdentity(Unique() + "@example.org", "pw");
            owner.Save();
            var userId = Unique();
            // An account is found by its provider and user id. An unsaved account has a null
            // AccountId, and a second Delete returns false.
            var account = new OAuthAccount("google", userId);
            Assert.Null(account.AccountId);
            account.UserGuid = owner.UserGuid.Value;
            Assert.True(account.Save());

            var found = new OAuthAccount("google", userId);
            Assert.Equal(account.AccountId, found.AccountId);
            Assert.Equal(owner.UserGuid, found.UserGuid);
            Assert.Null(new OAuthAccount("facebook", userId).AccountId);
            Assert.True(found.Delete());
            Assert.Null(new OAuthAccount("google", userId).AccountId);
            Assert.False(found.Delete());
        }

        [Fact]
        public void PermissionsAreSavedListedAndDeleted()
        {
            // Module is unique, so the test can pick its own row out of GetPermissions.
            var permission = new Permission { Module = Unique(), Section = "users", Type = "write", Role = "editor" };
            Assert.True(permission.Save());
            Assert.NotNull(permission.PermissionId);

            var listed = Permission.GetPermissions().Single(p => p.PermissionId == permission.PermissionId);
            Assert.Equal(permission.Module, listed.Module);
            Assert.Equal("editor", listed.Role);
            Assert.True(listed.Delete());
            Assert.DoesNotContain(Permission.GetPermissions(), p => p.PermissionId == permission.PermissionId);
        }
    }
}
