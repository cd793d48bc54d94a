/*
 * End-to-end tests that run the real MainForm on its own STA thread next to a Python ECM server on
 * port 18391, which serves and stores files in ServerFolder. WebSocket clients connect on ws port
 * 18191 and wss port 18291. App is one fixture shared by every test in AppTests, so its folders,
 * server process and form last across tests. Client sends $-separated KEY=VALUE packets and takes
 * the next answer for each.
 */
using DrataNor.ExECM;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using WebSocketSharp;
using Xunit;

namespace ExECM.Tests
{
    /// <summary>
    /// The program as Program.Main joins it: MainForm on its own UI thread, with the ECM server stand-in beside it.
    /// </summary>
    public class App : IDisposable
    {
        public const string Url = "http://127.0.0.1:18391/ecm/";
        /// <summary>
        /// A GUID suffix keeps each run's folders apart.
        /// </summary>
        public readonly string ServerFolder = Path.Combine(Path.GetTempPath(), "ecm-" + Guid.NewGuid().ToString("N"));
        public readonly string LocalFolder = Path.Combine(Path.GetTempPath(), "local-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Matches getDocumentRoot. Dispose does not delete this folder, so the tests remove the
        /// files they download into it.
        /// </summary>
        public readonly string DocumentRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ExECM");
        public MainForm Form;
        private readonly Process server;

        public App()
        {
            Directory.CreateDirectory(ServerFolder);
            Directory.CreateDirectory(LocalFolder);
            // The arguments are the served folder and the port. ecm_server.py must sit in the test
            // output folder, which is used as the working directory.
            server = Process.Start(new ProcessStartInfo("python3", "ecm_server.py \"" + ServerFolder + "\" 18391")
            { UseShellExecute = false, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory });
            var shown = new ManualResetEvent(false);
            var thread = new Thread(() =>
            {
                Form = new MainForm(new X509Certificate2(Properties.Resources.execm_pfx, "execm!@#$"));
                Form.Shown += (s, e) => shown.Set();
                Application.Run(Form);
            });
            // Windows Forms and the file dialog need a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Shown comes after Load, so both WebSocket servers have been started once this
            // returns.
            Assert.True(shown.WaitOne(30000));
            // Polls the Python server until it accepts a connection: up to 102 tries 100 ms apart,
            // after which the SocketException is rethrown.
            for (int i = 0; ; i++)
                try { new TcpClient("127.0.0.1", 18391).Close(); break; }
                catch (SocketException) { if (i > 100) throw; Thread.Sleep(100); }
        }

        public void Dispose()
        {
            // Closing through Invoke runs OnFormClosed on the UI thread, which stops both servers
            // and ends Application.Run.
            Form.Invoke((Action)Form.Close);
            server.Kill();
            Directory.Delete(ServerFolder, true);
            Directory.Delete(LocalFolder, true);
        }
    }

    public class Client : IDisposable
    {
        private readonly WebSocket socket;
        private readonly BlockingCollection<string> answers = new BlockingCollection<string>();

        /// <summary>
        /// With connect set, CONNECT is sent as SEQ 1 with App.Url first, so baseUrl is set and the
        /// tests continue at SEQ 2.
        /// </summary>
        public Client(string url = "ws://127.0.0.1:18191", bool connect = true, string origin = null)
        {
            socket = new WebSocket(url);
            socket.Origin = origin;
            if (socket.IsSecure)
            {
                // The wss server's certificate is accepted without any check.
                socket.SslConfiguration.ServerCertificateValidationCallback = (s, c, ch, e) => true;
                socket.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls12;
            }
            // Answers arrive on the socket's thread and are queued in order; Ask assumes one
            // answer per packet.
            socket.OnMessage += (s, e) => answers.Add(e.Data);
            socket.Connect();
            if (connect)
                Assert.StartsWith("MODE=CONNECT_ACK$SEQ=1$", Ask("MODE=CONNECT$SEQ=1$NAME=" + App.Url));
        }

        public string Ask(string packet)
        {
            socket.Send(packet);
            string answer;
            Assert.True(answers.TryTake(out answer, 60000), "no answer to " + packet);
            return answer;
        }

        public void Dispose()
        {
            socket.Close();
        }
    }

    public class AppTests : IClassFixture<App>
    {
        private readonly App app;

        public AppTests(App app)
        {
            this.app = app;
        }

        [Fact]
        public void ConnectAnswersOverWsAndWssUntilTheServersStop()
        {
            string version = FileVersionInfo.GetVersionInfo(typeof(Main).Assembly.Location).FileVersion;
            foreach (string url in new[] { "ws://127.0.0.1:18191", "wss://127.0.0.1:18291" })
                using (var client = new Client(url, false))
                {
                    // CONNECT answers tab-separated pairs: the version, baseUrl (the NAME sent)
                    // and documentRoot.
                    Assert.Equal("MODE=CONNECT_ACK$SEQ=1$RESULT=version\t" + version + "\tbaseUrl\t" + App.Url + "\tdocumentRoot\t" + app.DocumentRoot,
                        client.Ask("MODE=CONNECT$SEQ=1$NAME=" + App.Url));
                    // An unknown FUNC gives ERROR code 99 with the exception text, and the
                    // connection stays usable for SEQ 3.
                    Assert.Equal("MODE=ERROR$SEQ=2$RESULT=99\tunknown function: nothing", client.Ask("MODE=FUNC$SEQ=2$NAME=nothing"));
                    Assert.StartsWith("MODE=CONNECT_ACK$SEQ=3$", client.Ask("MODE=CONNECT$SEQ=3$NAME=" + App.Url));
                }
            Assert.True(Directory.Exists(app.DocumentRoot));

            // Expects getInstance to return the Main the form made, since stopping it must close
            // both ports.
            Main main = Main.getInstance(null, null);
            main.stopServer();
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 18191));
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 18291));
            // Restarts both servers so later tests in the shared fixture can still connect.
            Assert.NotNull(main.startServer(false));
            Assert.NotNull(main.startServer(true));
        }

        [Fact]
        public void DownloadSavesTheFileInDocumentRoot()
        {
            // 300000 bytes take five reads of the 64 KB copy buffer.
            byte[] bytes = new byte[300000];
            new Random(1).NextBytes(bytes);
            File.WriteAllBytes(Path.Combine(app.ServerFolder, "test-download.zip"), bytes);
            string path = Path.Combine(app.DocumentRoot, "test-download.zip");
            // The origin is the Python server's own address, and .zip is a download-only
            // extension, so the file is saved without being opened.
            using (var client = new Client(origin: "http://127.0.0.1:18391"))
                Assert.Equal("MODE=FUNC_ACK$SEQ=2$RESULT=" + path, client.Ask("MODE=FUNC$SEQ=2$NAME=download$PRMS=test-download.zip"));
            Assert.Equal(bytes, File.ReadAllBytes(path));
            File.Delete(path);
        }

        [Fact]
        public void DownloadErrorsAnswerErrorAndWriteNothing()
        {
            File.WriteAllText(Path.Combine(app.ServerFolder, "test-restricted.exe"), "x");
            File.WriteAllText(Path.Combine(app.ServerFolder, "test-origin.zip"), "x");
            using (var client = new Client(connect: false))
            {
                // Without CONNECT there is no baseUrl, so the relative URL fails before any
                // extension check.
                Assert.Equal("MODE=ERROR$SEQ=1$RESULT=99\tno base URL for test-restricted.zip", client.Ask("MODE=FUNC$SEQ=1$NAME=download$PRMS=test-restricted.zip"));
                Assert.Equal("MODE=ERROR$SEQ=2$RESULT=99\trestricted extension: test-restricted.exe", client.Ask("MODE=FUNC$SEQ=2$NAME=download$PRMS=" + App.Url + "test-restricted.exe"));
                // The failure comes from the web request and its text varies, so only the prefix
                // is checked.
                Assert.StartsWith("MODE=ERROR$SEQ=3$RESULT=99\t", client.Ask("MODE=FUNC$SEQ=3$NAME=download$PRMS=" + App.Url + "test-missing.zip"));
            }
            using (var client = new Client(connect: false, origin: "http://localhost:18391"))
                Assert.Equal("MODE=ERROR$SEQ=1$RESULT=99\torigin not allowed: http://localhost:18391", client.Ask("MODE=FUNC$SEQ=1$NAME=download$PRMS=" + App.Url + "test-origin.zip"));
            Assert.False(File.Exists(Path.Combine(app.DocumentRoot, "test-origin.zip")));
            Assert.False(File.Exists(Path.Combine(app.DocumentRoot, "test-restricted.exe")));
            Assert.False(File.Exists(Path.Combine(app.DocumentRoot, "test-missing.zip")));
        }

        [Fact]
        public void ExtensionRulesFollowTheSettingsAndTheDefaultDownloadList()
        {
            Assert.True(Main.IsRestrictedExtension("a.bat"));
            Assert.True(Main.IsRestrictedExtension("A.EXE"));
            // Only the last extension counts, and a name without a dot has none.
            Assert.False(Main.IsRestrictedExtension("a.exe.txt"));
            Assert.False(Main.IsRestrictedExtension("exe"));
            // Download-only extensions are matched without regard to case.
            Assert.True(Main.IsDownloadExtension("a.p7e"));
            Assert.True(Main.IsDownloadExtension("a.ZIP"));
            Assert.False(Main.IsDownloadExtension("a.txt"));
        }

        [Fact]
        public void UploadPostsEachFileAndAnswersALineEach()
        {
            byte[] bytes = new byte[200000];
            new Random(2).NextBytes(bytes);
            string first = Path.Combine(app.LocalFolder, "up1.bin"), second = Path.Combine(app.LocalFolder, "up2.txt");
            File.WriteAllBytes(first, bytes);
            File.WriteAllText(second, "second");
            using (var client = new Client())
                Assert.Equal("MODE=FUNC_ACK$SEQ=2$RESULT=up1.bin\nup2.txt", client.Ask("MODE=FUNC$SEQ=2$NAME=upload$PRMS=upload\n" + first + "\n" + second));
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(app.ServerFolder, "up1.bin")));
            Assert.Equal("second", File.ReadAllText(Path.Combine(app.ServerFolder, "up2.txt")));
        }

        [Fact]
        public void UploadErrorsAnswerErrorAndSendNothing()
        {
            string good = Path.Combine(app.LocalFolder, "up3.txt"), restricted = Path.Combine(app.LocalFolder, "up3.exe");
            File.WriteAllText(good, "x");
            File.WriteAllText(restricted, "x");
            using (var client = new Client())
            {
                // The restricted second path stops the call before the good first file is posted.
                Assert.Equal("MODE=ERROR$SEQ=2$RESULT=99\trestricted extension: " + restricted, client.Ask("MODE=FUNC$SEQ=2$NAME=upload$PRMS=upload\n" + good + "\n" + restricted));
                // The path with "x" appended does not exist, so opening it fails and nothing is
                // sent.
                Assert.StartsWith("MODE=ERROR$SEQ=3$RESULT=99\t", client.Ask("MODE=FUNC$SEQ=3$NAME=upload$PRMS=upload\n" + good + "x"));
            }
            Assert.False(File.Exists(Path.Combine(app.ServerFolder, "up3.txt")));
        }

        [Fact]
        public void SelectFilesAnswersNothingWhenCancelled()
        {
            // A UI-thread timer checks every 500 ms for a modal open form, closes the first one
            // found and then disposes itself.
            app.Form.Invoke((Action)(() =>
            {
                var timer = new System.Windows.Forms.Timer { Interval = 500 };
                timer.Tick += (s, e) =>
                {
                    Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
                    if (dialog == null)
                        return;
                    timer.Dispose();
                    dialog.Close();
                };
                timer.Start();
            }));
            using (var client = new Client())
                Assert.Equal("MODE=FUNC_ACK$SEQ=2$RESULT=", client.Ask("MODE=FUNC$SEQ=2$NAME=selectFiles"));
        }
    }
}
