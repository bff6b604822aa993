/*
 * Drives Form1 end to end: each test writes bmudp.ini into its own temporary folder, starts the
 * form on a dedicated STA thread, and plays the chat server on loopback. The test thread reaches
 * the form only through Invoke, finding controls by name and private members through reflection,
 * and polls with Until instead of waiting on events. The server helpers speak the client's
 * framing: a 0x01 marker, a type byte, a four-byte length, then the payload. Listen must come
 * before Start, and SignIn after it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace bm95chat.Tests
{
    // Form1 runs as the program runs it, in a real window (Xvfb with a window manager), from a folder
    // whose bmudp.ini points it at this machine, against a chat server of the test's own on port 7896.
    public class Form1Tests : IDisposable
    {
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// A fresh Guid per test instance keeps tests from sharing a folder or a bmudp.ini.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "bm95chat-test-" + Guid.NewGuid().ToString("N"));
        TcpListener listener;
        Socket server;
        Form1 form;
        Thread ui;

        public Form1Tests()
        {
            Directory.CreateDirectory(dir);
            Environment.CurrentDirectory = dir;
            ThreadPool.SetMinThreads(16, 16); // with no sound card each SoundPlayer.Play holds a pool thread for seconds, which WebClient waits for
        }

        public void Dispose()
        {
            // form is null if Start never ran, and already disposed when the test closed it
            // itself.
            if (form != null && !form.IsDisposed)
            {
                CloseFromTray();
            }
            if (server != null)
            {
                server.Close();
            }
            if (listener != null)
            {
                listener.Stop();
            }
            Environment.CurrentDirectory = Path.GetTempPath();
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// The default Update URL is loopback port 1, where nothing normally listens, so the update
        /// check fails at once unless a test serves it; run lets a test swap in another message
        /// loop.
        /// </summary>
        void Start(Action<Form> run = null, string update = "http://127.0.0.1:1/", string password = "secret")
        {
            File.WriteAllText(Path.Combine(dir, "bmudp.ini"), "[BMUDP]\r\nUser=alice\r\nPassword=" + password + "\r\nServer=127.0.0.1\r\nUpdate=" + update + "\r\n");
            if (run == null)
            {
                run = Application.Run;
            }
            ManualResetEvent created = new ManualResetEvent(false);
            // The form is built on the UI thread so its handle belongs there; the event stops the
            // test from reading form before it is assigned.
            ui = new Thread(() => { form = new Form1(); created.Set(); run(form); });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            created.WaitOne();
            Until(() => form.Visible);
        }

        T On<T>(Func<T> f)
        {
            return (T)form.Invoke(f);
        }

        void Until(Func<bool> ok)
        {
            // Up to 200 polls of 100 ms, about 20 seconds; IsHandleCreated is checked first
            // because Invoke throws until the handle exists.
            for (int i = 0; i < 200 && !(form.IsHandleCreated && On(ok)); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(On(ok));
        }

        void UntilChat(string line)
        {
            Until(() => form.Controls["MainChat"].Text.Contains(line));
        }

        ToolStripMenuItem Item(string name)
        {
            // Menu items are not in Controls, so they are taken from Form1's private field of that
            // name.
            return (ToolStripMenuItem)typeof(Form1).GetField(name, Private).GetValue(form);
        }

        void CloseFromTray()
        {
            form.Invoke(new Action(() => Item("CloseButton").PerformClick()));
            // The UI thread ends only when run returns, which shows the tray command ended the
            // message loop.
            Assert.True(ui.Join(20000));
        }

        void Type(string text)
        {
            form.Invoke(new Action(() =>
            {
                TextBox box = (TextBox)form.Controls["Message"];
                box.Text = text;
                // Raises KeyDown with Return through the protected OnKeyDown, as if Enter were
                // pressed in the box.
                typeof(Control).GetMethod("OnKeyDown", Private).Invoke(box, new object[] { new KeyEventArgs(Keys.Return) });
            }));
        }

        // the chat server listens before the client starts
        void Listen()
        {
            listener = new TcpListener(IPAddress.Loopback, 7896);
            listener.Start();
        }

        string SignIn(byte code)
        {
            // Waits up to 20 seconds for the client to connect; the receive timeout makes a silent
            // client fail the test instead of hanging it.
            Task<Socket> accepted = listener.AcceptSocketAsync();
            Assert.True(accepted.Wait(20000));
            server = accepted.Result;
            server.ReceiveTimeout = 20000;
            string auth = Encoding.UTF8.GetString(ReadPacket(0x01));
            // A six-byte reply whose third byte is the sign-in result: 0x01 success, 0x00 wrong
            // account, 0x02 user already online.
            server.Send(new byte[] { 0x01, 0x01, code, 0, 0, 0 });
            return auth;
        }

        byte[] Read(int n)
        {
            byte[] data = new byte[n];
            // Receive may return fewer bytes than asked, so it loops; zero means the client closed
            // the connection.
            for (int got = 0; got < n; )
            {
                int r = server.Receive(data, got, n - got, SocketFlags.None);
                Assert.True(r > 0);
                got += r;
            }
            return data;
        }

        byte[] ReadPacket(byte type)
        {
            byte[] header = Read(6);
            Assert.Equal(new byte[] { 0x01, type }, header.Take(2));
            // The length is read in the machine's byte order; on a little-endian machine the
            // header 01 03 08 00 00 00 is followed by eight payload bytes.
            return Read((int)BitConverter.ToUInt32(header, 2));
        }

        // the next message from the client, keepalives passed over
        string Received()
        {
            string m;
            do
            {
                // Payloads are ASCII padded with NULs; one that trims to nothing is a keepalive
                // and is skipped.
                m = Encoding.ASCII.GetString(ReadPacket(0x03)).TrimEnd('\0');
            } while (m.Length == 0);
            return m;
        }

        // first > 0: the packet goes in two pieces, the first of that many bytes
        void Send(byte type, byte[] data, int first = 0)
        {
            // Framed as ReadPacket expects: a ten-byte payload makes a sixteen-byte packet.
            byte[] packet = new byte[] { 0x01, type }.Concat(BitConverter.GetBytes(data.Length)).Concat(data).ToArray();
            if (first > 0)
            {
                // Sends the first bytes alone and pauses, so the client must assemble one packet
                // from more than one read.
                server.Send(packet, first, SocketFlags.None);
                Thread.Sleep(500);
            }
            server.Send(packet.Skip(first).ToArray());
        }

        void Send(byte type, string data, int first = 0)
        {
            Send(type, Encoding.ASCII.GetBytes(data), first);
        }

        string Base64(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        [Fact]
        public void WindowOpensHidesToTrayAndClosesFromTrayMenu()
        {
            Start();
            Assert.Equal("Atomic Bomberman Internet Club (http://club.example)", On(() => form.Text));
            NotifyIcon tray = (NotifyIcon)typeof(Form1).GetField("NotifyIcon", Private).GetValue(form);
            Assert.NotNull(tray.Icon);
            Until(() => tray.Visible);
            // Closing the window only hides it: the form stays alive and a double-click on the
            // tray icon brings it back.
            form.Invoke(new Action(form.Close));
            Until(() => !form.Visible);
            form.Invoke(new Action(() => typeof(NotifyIcon).GetMethod("OnDoubleClick", Private).Invoke(tray, new object[] { EventArgs.Empty })));
            Until(() => form.Visible);
            CloseFromTray();
            Assert.True(form.IsDisposed);
        }

        [Fact]
        public void SoundsAndNotifiesSwitchedOffAreReadBackByTheNextStart()
        {
            string[] items = { "ToggleSound", "ToggleNotifies" };
            Start();
            foreach (string name in items)
            {
                form.Invoke(new Action(() => { if (Item(name).Checked) Item(name).PerformClick(); }));
            }
            CloseFromTray();
            Start();
            Assert.False(On(() => Item("ToggleSound").Checked || Item("ToggleNotifies").Checked));
            foreach (string name in items)
            {
                form.Invoke(new Action(() => Item(name).PerformClick())); // on again, saved on exit
            }
        }

        [Fact]
        public void OnlyOneCopyRunsAtATime()
        {
            Func<Process> startExe = () => Process.Start(new ProcessStartInfo("mono", "\"" + typeof(Form1).Assembly.Location + "\"") { WorkingDirectory = dir, UseShellExecute = false });
            Start(SingleInstance.SingleApplication.Run);
            // While this form holds the lock, the second copy exits and this window stays up.
            Assert.True(startExe().WaitForExit(20000));
            Assert.True(On(() => form.Visible));
            CloseFromTray();
            Process again = startExe();
            // Once the first copy has closed, a new one keeps running past five seconds and is
            // killed.
            Assert.False(again.WaitForExit(5000));
            again.Kill();
        }

        [Fact]
        public void ServersDownAreReportedAndTheClientGoesOn()
        {
            Start();
            UntilChat("Произошла ошибка :( Попробуйте загрузить обновление с сайта");
            UntilChat("Сервер недоступен.");
        }

        [Fact]
        public void UpdateCheckAnsweredZeroSaysNoUpdates()
        {
            TcpListener http = new TcpListener(IPAddress.Loopback, 7895);
            http.Start();
            // Takes one request, keeps its text for the assertion, and answers with the body 0.
            Task<string> request = Task.Run(() =>
            {
                using (Socket c = http.AcceptSocket())
                {
                    byte[] buf = new byte[4096];
                    string r = Encoding.ASCII.GetString(buf, 0, c.Receive(buf));
                    c.Send(Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Length: 1\r\n\r\n0"));
                    return r;
                }
            });
            try
            {
                Start(update: "http://127.0.0.1:7895/");
                UntilChat("Обновлений нет :)");
                // The query must carry vcheck=2 and a 32-digit lowercase hex md5.
                Assert.Matches("^GET /\\?vcheck=2&md5=[0-9a-f]{32} ", request.Result);
            }
            finally
            {
                http.Stop();
            }
        }

        [Theory]
        [InlineData(0x01, "Соединение установлено")]
        [InlineData(0x00, "Ошибка авторизации. Проверьте имя пользователя или пароль.")]
        [InlineData(0x02, "Пользователь уже в сети.")]
        [InlineData(0x01, "Соединение установлено", "пароль")]
        public void SignInSendsTheAccountAndShowsTheReply(byte code, string line, string password = "secret")
        {
            Listen();
            Start(password: password);
            // The account goes as user and password, each ended by a NUL; the last case checks a
            // non-ASCII password.
            Assert.Equal("alice\0" + password + "\0", SignIn(code));
            UntilChat(line);
        }

        [Fact]
        public void JoinAndLeavePacketsChangeTheUserList()
        {
            Func<string> users = () => string.Join(",", ((ListView)form.Controls["UsersList"]).Items.Cast<ListViewItem>().Select(i => i.Text));
            Listen();
            Start();
            SignIn(0x01);
            // Type 0x02 adds each NUL-ended name; 0x04 removes one.
            Send(0x02, "alice\0bob\0");
            Until(() => users() == "alice,bob");
            Send(0x04, "bob\0");
            Until(() => users() == "alice");
            UntilChat("Пользователь bob покинул чат");
        }

        [Fact]
        public void EnterSendsTheTrimmedTextAndItsEchoShowsAsTyped()
        {
            Listen();
            Start();
            SignIn(0x01);
            // A blank line must not send a non-empty payload, or Received would return it and the
            // wait below would fail.
            Type("   ");
            Type("  Привет, bob  ");
            // The server echoes the client's own payload under alice's name, so the line shown
            // depends on the client decoding what it encoded.
            Send(0x03, "alice\0" + Received() + "\0");
            UntilChat("alice: Привет, bob");
        }

        [Fact]
        public void MessageArrivingWhileTheWindowIsHiddenShowsAndTheClientGoesOn()
        {
            Listen();
            Start();
            SignIn(0x01);
            form.Invoke(new Action(form.Close));
            Until(() => !form.Visible);
            Send(0x03, "bob\0" + Base64("hello") + "\0");
            UntilChat("bob: hello");
            Send(0x03, "bob\0" + Base64("still here") + "\0");
            UntilChat("bob: still here");
            // Split after ten bytes: the six-byte header and four payload bytes.
            Send(0x03, "bob\0" + Base64("in two pieces") + "\0", 10);
            UntilChat("bob: in two pieces");
        }

        [Fact]
        public void GamesPacketSetsTheStatusBarNumber()
        {
            Func<ToolStripItem> games = () => ((StatusStrip)form.Controls["statusStrip1"]).Items["GamesCount"];
            Listen();
            Start();
            SignIn(0x01);
            // Type 0x05 carries a four-byte count: 3 shows on light green, 0 on red.
            Send(0x05, BitConverter.GetBytes(3u));
            Until(() => games().Text == "3" && games().BackColor == Color.LightGreen);
            Send(0x05, BitConverter.GetBytes(0u));
            Until(() => games().Text == "0" && games().BackColor == Color.Red);
        }

        [Fact]
        public void ServerClosingTheConnectionShowsTheLostLine()
        {
            Listen();
            Start();
            SignIn(0x01);
            // Closing only the sending side gives the client end of stream without a reset.
            server.Shutdown(SocketShutdown.Send);
            UntilChat("Соединение потеряно.");
        }

        [Fact]
        public void ConnectionResetRightAfterSignInSignsInAgain()
        {
            Listen();
            Start();
            SignIn(0x01);
            // Linger on with a zero timeout makes Close reset the connection instead of ending it
            // gracefully.
            server.LingerState = new LingerOption(true, 0);
            server.Close(); // the keepalive that follows the sign-in fails
            // The client connects again to the same listener and sends the same account.
            Assert.Equal("alice\0secret\0", SignIn(0x01));
        }
    }
}
