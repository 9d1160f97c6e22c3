/*
 * These xUnit facts exercise the transport library: the session factory picks a session type by
 * matching path patterns, and local folder and file objects create, stream, list, move and delete
 * real directories under a temp folder. A plug-in path type, loaded through MEF from the Plugins
 * folder, converts and splits dropbox paths. Blacklist rules are checked through the factory and
 * again through a saved and reloaded rule file. Exceptions are mapped to transport exception
 * types, and secure strings round-trip through data protection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using WDTransport;
using WDTransport.Extensions;
using WDTransport.Factories;
using WDTransport.Functions;
using WDTransport.Helpers;
using Xunit;

namespace Tests
{
    // The transport core with the plug-ins the test build lays out in Plugins/ beside WDTransport.dll.
    public class WDTransportTests
    {
        /// <summary>
        /// Drains the item enumerator into a list of names and disposes it afterwards. It then
        /// sorts them ordinally, so assertions do not depend on the order in which the file system
        /// lists entries.
        /// </summary>
        internal static string[] Names(IItems<IItem> items)
        {
            var names = new List<string>();
            // The using block disposes the enumerator even if MoveNext throws partway through.
            using (items)
                while (items.MoveNext())
                    names.Add(items.Current.Name);
            // An ordinal sort puts a prefix first, so "c" comes before "copy.tmp", which comes
            // before "data.bin".
            names.Sort(StringComparer.Ordinal);
            return names.ToArray();
        }

        [Fact]
        public void LocalPathsGetALocalSessionAndOtherPathsNone()
        {
            // The temp folder path starts with '/', which matches the local root pattern, so the
            // local plug-in's session is returned with "/" as its root.
            ISession session = SessionFactory.GetSession(Run.TempFolder(), null);
            Assert.Equal("WDTransportLocal", session.GetType().Assembly.GetName().Name);
            Assert.False(SessionFactory.IsCloudDeviceSesion(session));
            Assert.True(session.Folder.Exists);
            Assert.Equal("/", session.Folder.Root.TransportPath);
            Assert.Null(session.Folder.Root.Parent);
            // A prefix that matches no root pattern makes the factory throw rather than return
            // null.
            Assert.Throws<NotSupportedException>(() => SessionFactory.GetSession("nowhere:share\\x", null));

            // The joined expression holds the root pattern of each loaded plug-in; the test checks
            // that the local and dropbox patterns are both present.
            string roots = SessionFactory.JoinAbstractRootExpressions();
            Assert.Contains(@"^[\\/]", roots);
            Assert.Contains(@"(?i)(^dropbox:.+?[\\/])", roots);
            // For a single path, the factory returns only the pattern that matches it.
            Assert.Equal(@"^[\\/]", SessionFactory.GetAbstractRootExpression("/home/user"));
            Assert.Equal(@"(?i)(^dropbox:.+?[\\/])", SessionFactory.GetAbstractRootExpression(@"dropbox:id\docs"));
        }

        [Fact]
        public void LocalFoldersAndFilesAreMadeListedCopiedMovedAndDeleted()
        {
            string dir = Run.TempFolder();
            ISession session = SessionFactory.GetSession(dir, null);
            // Both separators are accepted; the transport path keeps them exactly as given, as the
            // assertion on the parent shows.
            IFolder deep = session.Folder.Folder(dir + @"/a\b/c");
            // Create makes only the last level, so it fails while a and b are missing;
            // CreateFullPath makes every level.
            Assert.Throws<DirectoryNotFoundException>(() => deep.Create());
            deep.CreateFullPath();
            Assert.True(Directory.Exists(dir + "/a/b/c"));

            IFolder b = deep.Parent;
            Assert.Equal(dir + @"/a\b/", b.TransportPath);
            IFile data = b.File("data.bin");
            // The 3000 bytes cycle through 0..255, so content depends on position and a misplaced
            // block would fail the comparison further down.
            byte[] bytes = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();
            using (IStream stream = data.OpenWrite(true))
            {
                stream.Write(bytes, bytes.Length);
                stream.FinishWrite();
            }
            Assert.Equal(3000ul, data.Size);
            IFile copy = session.Folder.File(dir + "/a/b/copy.tmp");
            ulong copied = 0;
            using (IStream target = copy.OpenWrite())
            using (IStream source = data.OpenRead())
                target.Write(source, CancellationToken.None, (done, total) => copied = done);
            Assert.Equal(3000ul, copied);
            // copy.tmp is blacklisted by the .tmp rule, while data.bin matches no rule.
            Assert.True(copy.IsBlacklisted);
            Assert.False(data.IsBlacklisted);

            Assert.Equal(new[] { "c", "copy.tmp", "data.bin" }, Names(b.Items()));
            Assert.Equal(new[] { "c" }, Names(b.Items(FilterBy.Directories)));
            // "*.TMP" matches copy.tmp, so the pattern is case-insensitive; "c?py.bin" matches
            // nothing because ? stands for one character but the extension differs.
            Assert.Equal(new[] { "copy.tmp" }, Names(b.Items(FilterBy.Files, "*.TMP")));
            Assert.Empty(Names(b.Items(FilterBy.Files, "c?py.bin")));

            // Moving replaces the destination; the moved object keeps its own path.
            Assert.Throws<IOException>(() => copy.Move(data.FullName, false));
            // Without overwrite, an existing destination raises IOException; with overwrite,
            // data.bin is replaced by the copy's identical bytes.
            copy.Move(data.FullName, true);
            Assert.False(copy.Exists);
            Assert.Equal("copy.tmp", copy.Name);
            // The buffer is larger than the file, so Read returns the 3000 bytes it actually read,
            // not the 4000 requested.
            var buffer = new byte[4000];
            using (IStream stream = data.OpenRead())
                Assert.Equal(3000, stream.Read(buffer, buffer.Length));
            Assert.Equal(bytes, buffer.Take(3000));
            copy.Delete();

            // Deleting folder a removes its whole tree, including data.bin.
            session.Folder.Folder(dir + "/a").Delete();
            Assert.False(Directory.Exists(dir + "/a"));
            Assert.False(data.Exists);
        }

        [Fact]
        public void DropboxPathConvertsAndSplitsItsPaths()
        {
            // The catalog loads every IPath export in Plugins, and Single picks the one that
            // claims the dropbox form, failing if none or several do.
            var catalog = new DirectoryCatalog(Path.Combine(Run.TestDir, "Plugins"));
            IPath dropbox = new CompositionContainer(catalog).GetExportedValues<IPath>().Single(p => p.IsAbstractPath(@"dropbox:id\a"));
            // Both roots must be set before conversion: GetAbsolutePath swaps the abstract root
            // prefix for the absolute one and turns each remaining separator into '/'.
            dropbox.AbstractRootPath = @"dropbox:id\";
            dropbox.AbsoluteRootPath = "https://127.0.0.1:8080/1/metadata/dropbox/";

            string path = @"dropbox:id\docs\report.txt";
            // Root and folder tokens keep their trailing separator, and the last token is the bare
            // file name.
            Assert.Equal(new[] { @"dropbox:id\", @"docs\", "report.txt" }, dropbox.Tokenize(path));
            Assert.Equal(@"dropbox:id\", dropbox.GetPathRoot(path));
            Assert.Equal(@"dropbox:id\docs\", dropbox.GetParentDirectory(path));
            // A root has no parent, so the result is null.
            Assert.Null(dropbox.GetParentDirectory(@"dropbox:id\"));
            Assert.Equal("report.txt", dropbox.GetFileName(path));
            Assert.Equal(".txt", dropbox.GetFileExtension(path));

            // The https form (the session's metadata address) separates with '/' only, and converts back.
            string https = "https://127.0.0.1:8080/1/metadata/dropbox/docs/2024/report.txt";
            Assert.Equal(https, dropbox.GetAbsolutePath(@"dropbox:id\docs\2024/report.txt"));
            // The conversion back turns each '/' after the absolute root into '\'.
            Assert.Equal(@"dropbox:id\docs\2024\report.txt", dropbox.GetAbstractPath(https));
        }

        [Fact]
        public void BlacklistRulesDecideThroughTheFactory()
        {
            // The Temporary attribute alone blacklists an ordinary name; the same name with Normal
            // does not match.
            Assert.True(BlacklistFactory.IsBlacklisted("/home/u/a.txt", ItemAttributes.Temporary));
            Assert.False(BlacklistFactory.IsBlacklisted("/home/u/a.txt", ItemAttributes.Normal));
            // The extension rule matches regardless of case.
            Assert.True(BlacklistFactory.IsBlacklisted("/home/u/A.TMP"));
            Assert.True(BlacklistFactory.IsBlacklisted("/home/u/.local/share/Trash/files/a.txt"));
            Assert.True(BlacklistFactory.IsBlacklisted("/home/u/~$report.docx"));
            Assert.True(BlacklistFactory.IsBlacklisted("/home/u/pictures/Thumbs.db"));
            // "~$" inside a name, rather than at its start, is not matched here.
            Assert.False(BlacklistFactory.IsBlacklisted("/home/u/pictures/a~$.db"));
            // A path that no root pattern matches yields false instead of an exception, unlike
            // GetSession.
            Assert.False(BlacklistFactory.IsBlacklisted("nowhere:a.tmp"));

            // Saved rules load again, attribute rules among them.
            string saved = Path.Combine(Run.TempFolder(), "rules.xml");
            // WriteXml saves the rules read from BaseBlacklist.xml; reloading that file must still
            // honour the attribute rule.
            using (var writer = XmlWriter.Create(saved))
                new BaseBlacklist(Path.Combine(Run.TestDir, "Plugins", "BaseBlacklist.xml")).WriteXml(writer);
            Assert.True(new BaseBlacklist(saved).IsBlacklisted("/home/u/a.txt", ItemAttributes.Temporary));
        }

        [Fact]
        public void ErrorsBecomeTransportExceptions()
        {
            // An IOException carrying this HResult maps to DeviceFullException.
            Assert.IsType<DeviceFullException>(new IOException("full", unchecked((int)0x80070070)).ToTransportException());

            // Port 0 lets the system choose a free port; the socket is stopped so HttpListener can
            // bind to it.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(url);
                listener.Start();
                // Answers the single request with 404; WebRequest raises a WebException for it,
                // which maps to NotFoundException.
                listener.GetContextAsync().ContinueWith(t => { t.Result.Response.StatusCode = 404; t.Result.Response.Close(); });
                var request = WebRequest.Create(url + "missing");
                // Clearing the proxy sends the loopback request directly.
                request.Proxy = null;
                var notFound = Assert.Throws<WebException>(() => request.GetResponse());
                Assert.IsType<NotFoundException>(notFound.ToTransportException());
            }
            // Nothing listens on a free port, so the connection is refused and the error maps to
            // ConnectionException.
            var refused = WebRequest.Create("http://127.0.0.1:" + Run.FreePort() + "/");
            refused.Proxy = null;
            Assert.IsType<ConnectionException>(Assert.Throws<WebException>(() => refused.GetResponse()).ToTransportException());
            // No Dropbox stand-in runs now: the last try's socket error reaches the caller.
            string config = Path.Combine(Run.TempFolder(), "s.config");
            // RetryCount 2 and SleepTime 1 keep the retries short; the final failure comes back as
            // an AggregateException wrapping a WebException.
            File.WriteAllText(config, "<configuration><appSettings><add key=\"RetryCount\" value=\"2\" /><add key=\"SleepTime\" value=\"1\" /></appSettings></configuration>");
            Assert.IsType<WebException>(Assert.Throws<AggregateException>(() => SessionFactory.GetSession(@"dropbox:u1\", config).Folder.Exists).InnerException);
            // Each custom exception supplies a non-empty default message.
            Assert.All(new Exception[] { new DeviceFullException(), new DeviceNotFoundException(), new AccessDeniedException() }, e => Assert.NotEmpty(e.Message));
        }

        [Fact]
        public void SecretsRoundTrip()
        {
            // The ö checks that characters beyond ASCII survive the round trip.
            var secret = "pa55 wörd".ConvertToSecureString();
            Assert.Equal("pa55 wörd", secret.ConvertToUnsecureString());
            string stored = secret.ConvertToEncryptedString();
            Assert.DoesNotContain("pa55", stored);
            Assert.Equal("pa55 wörd", stored.ConvertToEncryptedSecureString().ConvertToUnsecureString());
            // Only this user's account reads it; a string stored in the machine's scope before still reads.
            byte[] entropy = { 0x01, 0x02, 0x03, 0x04 };
            // Unprotecting the stored bytes with machine scope and this entropy throws, so the
            // stored string is not machine-scope data under this entropy.
            Assert.Throws<CryptographicException>(() => ProtectedData.Unprotect(Convert.FromBase64String(stored), entropy, DataProtectionScope.LocalMachine));
            // A value protected in machine scope with this entropy must still decode through
            // ConvertToEncryptedSecureString.
            string old = Convert.ToBase64String(ProtectedData.Protect(Encoding.Unicode.GetBytes("old"), entropy, DataProtectionScope.LocalMachine));
            Assert.Equal("old", old.ConvertToEncryptedSecureString().ConvertToUnsecureString());
        }
    }
}
