using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using App;
using Localization;
using Xunit;

namespace Tests
{
    // The App's strings come from its string table, so every path and marker below is built from
    // the same StringTable calls the code makes, and holds whatever their text is.
    public class AppUpdateTests : TempFolderTests
    {
        [Theory]
        [InlineData("empty")]
        [InlineData("too long")]
        [InlineData("nul")]
        [InlineData("leading slash")]
        [InlineData("empty segment")]
        [InlineData("dot segment")]
        [InlineData("parent segment")]
        [InlineData("trailing space")]
        [InlineData("work folder")]
        [InlineData("updater")]
        public void ToRelativePath_RefusesUnsafeNames(string kind)
        {
            string path = kind == "empty" ? "" : kind == "too long" ? new string('a', 221)
                : kind == "nul" ? "a" + StringTable.CachedString293() + "b"
                : kind == "leading slash" ? StringTable.CachedString85() + "a"
                : kind == "empty segment" ? "a/" + StringTable.CachedString18() + "/b"
                : kind == "dot segment" ? "a/" + StringTable.CachedString225()
                : kind == "parent segment" ? "a/" + StringTable.CachedString22() + "/b"
                : kind == "trailing space" ? "a" + StringTable.CachedString50() + "/b"
                : kind == "work folder" ? StringTable.CachedString191() + "/a"
                : StringTable.CachedString195();
            Assert.Throws<InvalidDataException>(() => UpdateInstaller.ToRelativePath(path));
        }

        [Theory]
        [InlineData("a/../b", true)]
        [InlineData("../x", false)]
        [InlineData("../app2/x", false)]
        public void ResolveUnder_KeepsPathsUnderBase(string relative, bool inside)
        {
            string root = Path.Combine(Root, "app");
            if (inside) Assert.Equal(Path.Combine(root, "b"), UpdateInstaller.ResolveUnder(root, relative));
            else Assert.Throws<InvalidDataException>(() => UpdateInstaller.ResolveUnder(root, relative));
        }

        // A server for one request on a free loopback port.
        private static HttpListener Serve(int status, byte[] body, out string url, out Task<HttpListenerContext> request)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            url = "http://127.0.0.1:" + port + "/m.json";
            request = listener.GetContextAsync();
            request.ContinueWith(t =>
            {
                t.Result.Response.StatusCode = status;
                try { t.Result.Response.OutputStream.Write(body, 0, body.Length); t.Result.Response.Close(); } catch (Exception) { }
            });
            return listener;
        }

        // The settings file's second line names the manifest: once the window shows, the App asks
        // for it and logs how the check ended (with the stand-in table, at the refused address).
        [Fact]
        public void StartChecksManifestNamedInSettings()
        {
            using (Serve(200, new byte[] { 123, 125 }, out string url, out Task<HttpListenerContext> request))
            using (FormHost host = new FormHost(dir => { Directory.CreateDirectory(dir); File.WriteAllText(Path.Combine(dir, StringTable.CachedString195()), "\n" + url + "\n"); }))
            {
                string log = Path.Combine(host.DataDirectory, "app.log");
                Assert.True(FormHost.Pump(() => File.Exists(log) && File.ReadAllText(log).Contains("Update check failed: InvalidDataException")));
                Assert.Equal("/m.json", request.Result.Request.Url.AbsolutePath);
            }
        }

        // The App checks the same signed manifest as the Updater, so the key built into it is the
        // Updater's. (With the stand-in table the App's hash name is an entry's own name, so its
        // signature check itself stops at the missing algorithm and can't be tested here.)
        [Fact]
        public void ReadEmbeddedKey_IsTheUpdatersKey()
        {
            Assert.Equal(Updater.PackageInstaller.ReadEmbeddedText(), UpdateInstaller.ReadEmbeddedKey());
        }

        [Theory]
        [InlineData(1048575, false)]
        [InlineData(1048576, true)]
        public void Size_ShowsMiBFromOneMiB(long bytes, bool mib)
        {
            string expected = mib ? (bytes / 1048576.0).ToString(StringTable.CachedString141()) + StringTable.CachedString278()
                : (bytes / 1024.0).ToString(StringTable.CachedString147()) + StringTable.CachedString279();
            Assert.Equal(expected, UpdateDialog.FormatSize(bytes));
        }

        // A failed status throws before anything is read; then the response's address is checked
        // before the body (with the stand-in table every address is refused there, so the size cap
        // behind it cannot be reached here).
        [Theory]
        [InlineData(404, typeof(HttpRequestException))]
        [InlineData(200, typeof(InvalidDataException))]
        public async Task DownloadBytesAsync_RefusesFailedStatusAndRefusedAddress(int status, Type expected)
        {
            using (Serve(status, new byte[1001], out string url, out Task<HttpListenerContext> serve))
            using (var client = new HttpClient())
            {
                var task = (Task<byte[]>)PrivateAccess.Call(typeof(MainForm), (object)null, "DownloadBytesAsync", client, url, 1000, CancellationToken.None);
                Assert.IsType(expected, await Record.ExceptionAsync(() => task));
                await Task.WhenAny(serve, Task.Delay(5000));
            }
        }
    }
}
