/*
 * Runs end-to-end installs against a loopback HTTP server that the test hosts. Each test publishes
 * the responses it needs through Put before clicking install. The constructor picks a free port,
 * starts the listener, and sets XDG_DATA_HOME and UPDATE_HOST to a fresh temp folder and the
 * server address. Serve answers every request from the shared _files map, under a lock because the
 * listener callback runs on another thread. Dispose stops the server and removes the registry key
 * and the temp folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using CalriVik;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    // The install job through the real window, against an update server on 127.0.0.1 that the test runs,
    // and the uninstall that its registry entry starts.
    public class InstallTests : IDisposable
    {
        const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\NORTANORBoost";
        readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>();
        readonly HttpListener _http = new HttpListener();
        readonly string _host, _data, _installDir;

        public InstallTests()
        {
            // Port 0 lets the OS pick a free port, which is read back and then released so
            // HttpListener can bind it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _host = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _http.Prefixes.Add(_host + "/");
            _http.Start();
            // Starts the first asynchronous wait; Serve re-arms each later one.
            _http.BeginGetContext(Serve, null);
            _data = Path.Combine(Path.GetTempPath(), "installtest-" + Guid.NewGuid().ToString("N"));
            _installDir = Path.Combine(_data, "NORTANOR Boost");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _data);
            Environment.SetEnvironmentVariable("UPDATE_HOST", _host);
        }

        void Serve(IAsyncResult ar)
        {
            HttpListenerContext c;
            // Re-arming at once keeps the listener accepting the next request while this one is
            // answered; after Close in Dispose, EndGetContext throws and the catch ends the loop.
            try { c = _http.EndGetContext(ar); _http.BeginGetContext(Serve, null); } catch { return; }
            byte[] body;
            // Lookup is by path alone, so query strings are ignored; an unknown path leaves body
            // null and gets a 404.
            lock (_files) _files.TryGetValue(c.Request.Url.AbsolutePath, out body);
            if (body == null) c.Response.StatusCode = 404;
            else { c.Response.ContentLength64 = body.Length; c.Response.OutputStream.Write(body, 0, body.Length); }
            c.Response.Close();
        }

        void Put(string path, byte[] body) { lock (_files) _files[path] = body; }

        /// <summary>
        /// Each entry's content is its own name, e.g. "sub/b.txt" holds the text "sub/b.txt", which
        /// is what AssertInstalled compares.
        /// </summary>
        static byte[] Zip(params string[] names)
        {
            using (MemoryStream ms = new MemoryStream()) {
                // leaveOpen keeps ms usable after the archive is disposed, and that disposal
                // writes the central directory before ToArray reads the bytes.
                using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                    foreach (string n in names)
                        using (StreamWriter w = new StreamWriter(zip.CreateEntry(n).Open())) w.Write(n);
                return ms.ToArray();
            }
        }

        InstallerForm ClickInstall()
        {
            InstallerForm form = Window.Open();
            Window.Click(form, "_btnRect");
            // Stops when the form has closed or its _stage is "error", so tests that expect
            // success and tests that expect failure share this helper.
            Window.Pump(() => form.IsDisposed || (string)Window.Get(form, "_stage") == "error");
            return form;
        }

        void AssertInstalled(InstallerForm form)
        {
            Assert.True(form.IsDisposed);
            Assert.Equal("app.txt", File.ReadAllText(Path.Combine(_installDir, "app.txt")));
            Assert.Equal("sub/b.txt", File.ReadAllText(Path.Combine(_installDir, "sub", "b.txt")));
            // WebView2 and Uninstall.exe are not in the test zip, so these checks expect the
            // installer to create them itself.
            Assert.True(Directory.Exists(Path.Combine(_installDir, "WebView2")));
            Assert.True(File.Exists(Path.Combine(_installDir, "Uninstall.exe")));
        }

        void AssertFailed(InstallerForm form)
        {
            Assert.False(form.IsDisposed);
            // Compares the translated text, not the key.
            Assert.Equal("Download failed", Window.T(form, (string)Window.Get(form, "_statusKey")));
            Assert.Equal("error", Window.Get(form, "_stage"));
        }

        public void Dispose()
        {
            _http.Close();
            // false lets a missing key pass, since failing tests never create it.
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            try { Directory.Delete(_data, true); } catch { }
        }

        [Fact]
        public void InstallUnpacksTheZipThatVersionJsonNamesAndRegistersTheUninstallEntry()
        {
            // downloadUrl names a path other than /releases/latest.zip, so a pass shows that the
            // named zip was the one unpacked.
            Put("/api/version.json", Encoding.UTF8.GetBytes("{\"downloadUrl\": \"" + _host + "/pkg/app.zip\"}"));
            Put("/pkg/app.zip", Zip("app.txt", "sub/b.txt"));
            AssertInstalled(ClickInstall());
            using (RegistryKey reg = Registry.CurrentUser.OpenSubKey(UninstallKey)) {
                Assert.Equal("NORTANOR", reg.GetValue("DisplayName"));
                Assert.Equal(_installDir, reg.GetValue("InstallLocation"));
                Assert.Equal("\"" + Path.Combine(_installDir, "Uninstall.exe") + "\" /uninstall", reg.GetValue("UninstallString"));
            }
        }

        [Fact]
        public void WithoutVersionJsonTheFallbackZipIsInstalled()
        {
            Put("/releases/latest.zip", Zip("app.txt", "sub/b.txt"));
            AssertInstalled(ClickInstall());
        }

        [Fact]
        public void FailedDownloadOffersRetryThatInstalls()
        {
            // Nothing is published yet, so every request gets a 404 and the install ends in error;
            // after publishing, a second click on the same button must finish the install.
            InstallerForm form = ClickInstall();
            AssertFailed(form);
            Put("/releases/latest.zip", Zip("app.txt", "sub/b.txt"));
            Window.Click(form, "_btnRect");
            Window.Pump(() => form.IsDisposed);
            AssertInstalled(form);
        }

        [Fact]
        public void EntryOutsideTheInstallFolderFailsTheInstall()
        {
            // "../outside.txt" resolves one level above the install folder, into _data; the
            // install must fail and that file must not appear.
            Put("/releases/latest.zip", Zip("../outside.txt"));
            using (InstallerForm form = ClickInstall()) AssertFailed(form);
            Assert.False(File.Exists(Path.Combine(_data, "outside.txt")));
        }

        [Fact]
        public void UninstallArgumentRemovesTheInstallFolderAndTheEntryWithoutAWindow()
        {
            Directory.CreateDirectory(Path.Combine(_installDir, "WebView2"));
            File.WriteAllText(Path.Combine(_installDir, "Uninstall.exe"), "");
            Registry.CurrentUser.CreateSubKey(UninstallKey).Close();
            // Main is non-public, so reflection reaches it. It runs on a background thread so
            // that, if it opens a window and blocks, Join times out after 10 seconds without
            // keeping the process alive. The argument is upper case while UninstallString uses
            // "/uninstall".
            MethodInfo main = typeof(Program).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
            Thread run = new Thread(() => main.Invoke(null, new object[] { new[] { "/UNINSTALL" } })) { IsBackground = true };
            run.Start();
            Assert.True(run.Join(10000), "a window was opened");
            Assert.False(Directory.Exists(_installDir));
            Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallKey));
        }
    }
}
