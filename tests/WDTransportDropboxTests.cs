/*
 * Tests the Dropbox transport plug-in, loaded through SessionFactory, against a Python Dropbox
 * script. DropboxServer starts that script on the port of the DropboxApiUrl setting, with its
 * temporary folder, a fixed key and secret and a quota, and on Dispose kills it and deletes the
 * folder. Authorize signs a session in by fetching the page whose Uri the session puts in Tag and
 * handing back the code found there; SignIn adds the making of the session. The tests check where
 * the token is stored, that a bad signature is refused and what the storage figures report.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using WDTransport;
using WDTransport.Factories;
using WDTransport.Functions;
using WDTransport.Helpers;
using WDTransport.OAuth1;
using Xunit;

namespace Tests
{
    // The Dropbox stand-in (stubs/DropboxServer) where the plug-in's settings (tests/App.config, ZaldeLix.exe.config)
    // point, its files in Folder.
    public class DropboxServer : IDisposable
    {
        /// <summary>
        /// The StorageInfo test expects this as the total capacity.
        /// </summary>
        public const ulong Quota = 5000000;
        public readonly string Folder = Run.TempFolder();
        readonly Process _process;

        public DropboxServer()
        {
            // Taken from the same setting the plug-in reads, so the script listens where the
            // plug-in sends its requests.
            int port = new Uri(ConfigurationManager.AppSettings["DropboxApiUrl"]).Port;
            _process = Run.Python(Path.Combine(Run.RepoRoot, "stubs", "DropboxServer", "dropbox_server.py"),
                string.Format("{0} \"{1}\" standin-key standin-secret {2}", port, Folder, Quota));
        }

        // As the Dropbox part's sign-in: its handler opens the page at the session's Tag and hands back the code the user reads there.
        public static void Authorize(ISessionAuthentication session)
        {
            // On entry Tag holds the page's Uri; the callback replaces it with the code and
            // returns true to go on. If the page holds no code, the group's value is empty.
            session.Authorize((s, user, secret) =>
            {
                using (var web = new WebClient())
                    s.Tag = Regex.Match(web.DownloadString((Uri)s.Tag), @"<code>(\w+)</code>").Groups[1].Value;
                return true;
            });
        }

        // A session for path that signs in and keeps its token in configPath.
        public static ISessionAuthentication SignIn(string path, string configPath)
        {
            var session = (ISessionAuthentication)SessionFactory.GetSession(path, configPath);
            Authorize(session);
            return session;
        }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
            // Deleted only after the process has exited.
            Directory.Delete(Folder, true);
        }
    }

    // The Dropbox transport plug-in (out/Plugins/WDTransportDropboxFunctions.dll) through SessionFactory.
    public class WDTransportDropboxTests : IClassFixture<DropboxServer>
    {
        readonly DropboxServer _server;

        public WDTransportDropboxTests(DropboxServer server)
        {
            _server = server;
        }

        [Fact]
        public void SignInStoresATokenThatANewSessionUses()
        {
            string config = Path.Combine(Run.TempFolder(), "dropbox.config");
            // As the Dropbox part's DropboxSignInViewModel.InitSession opens it, for the identifier its view model names.
            var signIn = (ISessionAuthentication)SessionFactory.GetSession2(@"Dropbox:username\", config, Path.Combine(Run.Out, "Plugins"));
            // Before sign-in the session has no credentials, and a callback returning false ends
            // in UnauthorizedAccessException.
            Assert.True(SessionFactory.IsCloudDeviceSesion(signIn));
            Assert.False(signIn.HasValidCredentials);
            Assert.Throws<UnauthorizedAccessException>(() => signIn.Authorize((s, user, secret) => false));
            DropboxServer.Authorize(signIn);
            Assert.True(signIn.HasValidCredentials);

            string token = ((IOAuthV1)signIn).Token.ConvertToUnsecureString();
            string stored = SessionConfigurationHelper.CreateOrOpenSessionConfiguration(config, null).AppSettings.Settings["Token"].Value;
            // The token is stored encrypted: the stored value does not contain the plain token,
            // yet decrypts back to it.
            Assert.DoesNotContain(token, stored);
            Assert.Equal(token, stored.ConvertToEncryptedSecureString().ConvertToUnsecureString());

            // A new session with the same config uses the stored token and logs in without
            // Authorize.
            var session = (ISessionAuthentication)SessionFactory.GetSession(@"dropbox:username\docs\", config);
            session.Login();
            session.Folder.Create();
            Assert.True(Directory.Exists(Path.Combine(_server.Folder, "docs")));
        }

        [Fact]
        public void ARequestWithABadSignatureIsRefused()
        {
            var session = DropboxServer.SignIn(@"dropbox:u1\", Path.Combine(Run.TempFolder(), "s.config"));
            ((IOAuthV1)session).ApplicationSecret = "wrong".ConvertToSecureString();
            Assert.False(session.HasValidCredentials);
            Assert.Throws<UnauthorizedAccessException>(() => session.Login());
        }

        [Fact]
        public void StorageInfoGivesTheQuotaAndWhatTheFilesUse()
        {
            var session = DropboxServer.SignIn(@"dropbox:u1\", Path.Combine(Run.TempFolder(), "s.config"));
            // A thousand zero bytes; FinishWrite completes the upload.
            using (IStream stream = session.Folder.File("a.bin").OpenWrite())
            {
                stream.Write(new byte[1000], 1000);
                stream.FinishWrite();
            }
            // Read through dynamic, from the session's runtime type.
            IStorageInfo info = ((dynamic)session).StorageInfo;
            Assert.Equal(DropboxServer.Quota, info.TotalCapacity);
            // With a quota of 5000000 and 1000 bytes written, free capacity is 4999000, provided
            // the folder holds no other bytes.
            Assert.Equal(DropboxServer.Quota - 1000, info.FreeCapacity);
        }
    }
}
