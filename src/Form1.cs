/*
 * Runs a chat client that lives in the tray. The constructor reads the user name, password, server
 * and update URL from an INI file. The first activation of the window starts a background thread,
 * which checks for a self-update and then connects, authenticates and polls a TCP socket. That
 * thread sends messages typed in the UI, sends an empty keepalive once a minute, and dispatches
 * incoming packets for user joins and leaves, chat lines and a games count. Chat text, the user
 * list, the games counter and window flashing are changed through Control.Invoke wrappers. The
 * sound and notification toggles are kept in the per-user application registry key.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using bm95chat.Properties;

namespace bm95chat
{
    public class Form1 : Form
    {

        /// <summary>
        /// Outgoing chat lines. OnKeyDown adds them on the UI thread and Pool removes them in
        /// order; both sides lock the list while adding or removing.
        /// </summary>
        List<string> Messages = new List<string>();
        /// <summary>
        /// The single TCP connection, used by the Pool thread. Pool replaces it with a new socket
        /// whenever it finds it closed.
        /// </summary>
        Socket ServerConnection = null;
        /// <summary>
        /// Built in the constructor but started only on the first Activated event, and aborted when
        /// the form closes.
        /// </summary>
        Thread PoolThread = null;

        string IniPath = null;
        string Username = null;
        string Password = null;
        string ServerHost = null;
        string UpdateURL = null;
        /// <summary>
        /// While false, a close request only hides the form. The tray Close item sets it, and so
        /// does a successful update.
        /// </summary>
        bool NeedClose = false;
        /// <summary>
        /// Stays true until the server accepts the credentials on the current connection. Pool sets
        /// it again after socket failures, so the next loop pass authenticates again.
        /// </summary>
        bool NeedAuth = true;
        /// <summary>
        /// Makes OnActivated start the pool thread only once.
        /// </summary>
        bool Started = false;
        /// <summary>
        /// Keeps the first games-count packet after each authentication silent, so only later
        /// changes trigger a notification and a sound.
        /// </summary>
        bool FirstGames = true;

        /// <summary>
        /// Sound and balloon flags, where nonzero means enabled. They are loaded from and saved to
        /// the registry and changed by the tray menu toggles.
        /// </summary>
        int cfgSounds = 0;
        int cfgNotifies = 0;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.RichTextBox MainChat;
        private System.Windows.Forms.ListView UsersList;
        private System.Windows.Forms.ColumnHeader colName;
        private System.Windows.Forms.TextBox Message;
        private System.Windows.Forms.StatusStrip statusStrip1;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel1;
        private System.Windows.Forms.NotifyIcon NotifyIcon;
        private System.Windows.Forms.ContextMenuStrip TrayMenu;
        private System.Windows.Forms.ToolStripMenuItem CloseButton;
        private System.Windows.Forms.ToolStripStatusLabel GamesCount;
        private System.Windows.Forms.ToolStripMenuItem ToggleSound;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripMenuItem ToggleNotifies;

        /// <summary>
        /// Win32 INI file access, used by IniReadValue and IniWriteValue with the path held in
        /// IniPath.
        /// </summary>
        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, System.Text.StringBuilder retVal, int size, string filePath);

        public Form1()
        {
            // Removes the .tmp copy that a completed update leaves in place of the old executable.
            // When there is no such file, the failure is ignored.
            try
            {
                String oldExecutablePath = System.IO.Path.ChangeExtension(Application.ExecutablePath, "tmp");
                System.IO.File.Delete(oldExecutablePath);
            }
            catch (Exception)
            {
            }

            // The path comes from the current working directory, not the executable's folder.
            // Launching from elsewhere therefore reads another file or none, and a missing file
            // yields empty settings.
            String path = Directory.GetCurrentDirectory();
            path += "\\bmudp.ini";

            this.SetIniFile(path);

            this.Username = this.IniReadValue("BMUDP", "User");
            this.Password = this.IniReadValue("BMUDP", "Password");
            this.ServerHost = this.IniReadValue("BMUDP", "Server");
            this.UpdateURL = this.IniReadValue("BMUDP", "Update");

            // The controls must exist before LoadConfig sets the menu check marks.
            InitializeComponent();

            LoadConfig();

            // The thread is only constructed here; OnActivated starts it.
            PoolThread = new Thread(new ThreadStart(Pool));

        }

        private void LoadConfig()
        {
            try
            {
                // Both values default to 1 when absent. If a stored value is not an int, the cast
                // throws and any flag not yet assigned stays 0, which turns that feature off.
                cfgSounds = (int)Application.UserAppDataRegistry.GetValue("sounds", 1);
                cfgNotifies = (int)Application.UserAppDataRegistry.GetValue("notifies", 1);
            }
            catch (Exception)
            {
            }
            // Replaces the designer's checked defaults with the loaded flags.
            ToggleNotifies.Checked = (cfgNotifies > 0);
            ToggleSound.Checked = (cfgSounds > 0);
        }

        /// <summary>
        /// Called from OnClosed. Writes both flags as integers under the per-user application data
        /// key.
        /// </summary>
        private void SaveConfig()
        {
            Application.UserAppDataRegistry.SetValue("sounds", cfgSounds);
            Application.UserAppDataRegistry.SetValue("notifies", cfgNotifies);
        }

        private delegate void WriteDelegate(string s, Color c);
        /// <summary>
        /// These wrappers run _Write on the UI thread through Invoke, and the calling thread waits
        /// until the text is appended. Red is used for errors, light green for status and sky blue
        /// for chat lines.
        /// </summary>
        private void WriteError(string s)
        {
            WriteDelegate d = new WriteDelegate(_Write);
            MainChat.Invoke(d, s, Color.Red);
        }
        private void WriteInfo(string s)
        {
            WriteDelegate d = new WriteDelegate(_Write);
            MainChat.Invoke(d, s, Color.LightGreen);
        }
        private void WriteText(string s)
        {
            WriteDelegate d = new WriteDelegate(_Write);
            MainChat.Invoke(d, s, Color.SkyBlue);
        }

        private delegate void AddUserDelegate(string s);
        /// <summary>
        /// Only the list update is marshalled to the UI thread; the sound is started from the
        /// caller. SoundPlayer.Play plays asynchronously, so the caller is not held up.
        /// </summary>
        private void AddUser(string s)
        {
            AddUserDelegate d = new AddUserDelegate(_AddUser);
            UsersList.Invoke(d, s);
            if (cfgSounds > 0)
            {
                System.Media.SoundPlayer sp = new System.Media.SoundPlayer(Resources.contacts_online);
                sp.Play();
            }
        }
        private void RemoveUser(string s)
        {
            AddUserDelegate d = new AddUserDelegate(_RemoveUser);
            UsersList.Invoke(d, s);
            if (cfgSounds > 0)
            {
                System.Media.SoundPlayer sp = new System.Media.SoundPlayer(Resources.contacts_offline);
                sp.Play();
            }
        }

        private delegate void SetGamesCountDelegate(uint c);
        /// <summary>
        /// Invoked through the status strip because GamesCount is a ToolStrip item, not a control.
        /// </summary>
        private void SetGamesCount(uint c)
        {
            SetGamesCountDelegate d = new SetGamesCountDelegate(_SetGamesCount);
            statusStrip1.Invoke(d, c);
        }

        private delegate void NoParametersDelegate();
        private void ClearUserList()
        {
            NoParametersDelegate d = new NoParametersDelegate(_ClearUsers);
            UsersList.Invoke(d);
        }
        private void FlashMainWindow()
        {
            NoParametersDelegate d = new NoParametersDelegate(_FlashWindow);
            MainChat.Invoke(d);
        }

        private void _ClearUsers()
        {
            UsersList.Items.Clear();
        }
        private void _FlashWindow()
        {
            FlashWindow.Flash(this, 5);
        }
        /// <summary>
        /// Green for one or more games, red for zero.
        /// </summary>
        private void _SetGamesCount(uint c)
        {
            if (c > 0)
            {
                GamesCount.BackColor = Color.LightGreen;
            }
            else
            {
                GamesCount.BackColor = Color.Red;
            }
            GamesCount.Text = c.ToString();
        }
        /// <summary>
        /// Runs on the UI thread, so the Invoke inside WriteInfo executes directly. The item's Name
        /// is set to the user name so that _RemoveUser can find it with Items.Find. A repeated join
        /// adds a second item.
        /// </summary>
        private void _AddUser(string s)
        {
            WriteInfo("Пользователь " + s + " вошел в чат");
            UsersList.Items.Add(s).Name = s;
            if (cfgNotifies > 0)
            {
                NotifyIcon.BalloonTipTitle = "Atomic Bomberman Internet Club";
                NotifyIcon.BalloonTipText = s + " вошел в чат";
                NotifyIcon.ShowBalloonTip(3000);
            }
        }
        /// <summary>
        /// Find matches on the item Name. Only the first match is removed, and an unknown name is
        /// ignored without writing a chat line.
        /// </summary>
        private void _RemoveUser(string s)
        {
            ListViewItem[] li = UsersList.Items.Find(s, true);
            if (li != null && li.Length > 0)
            {
                WriteInfo("Пользователь " + s + " покинул чат");
                UsersList.Items.Remove(li[0]);
            }
        }
        /// <summary>
        /// Puts each entry on a new line. It starts with a white time stamp in the current
        /// culture's long time pattern, followed by the text in the given colour.
        /// </summary>
        private void _Write(string s, Color c)
        {
            string time = string.Format("{0:T}", DateTime.Now);
            if (MainChat.TextLength > 0)
            {
                MainChat.AppendText("\n");
            }
            // Moving the selection to the end before each append makes SelectionColor apply only
            // to the text appended next.
            MainChat.SelectionStart = MainChat.TextLength;
            MainChat.SelectionColor = Color.White;
            MainChat.AppendText("[" + time + "] ");
            MainChat.SelectionStart = MainChat.TextLength;
            MainChat.SelectionLength = 1;
            MainChat.SelectionColor = c;
            MainChat.AppendText(s);
            MainChat.ScrollToCaret();
        }

        private string ReEncode(Encoding fromEncoding, Encoding toEncoding, string text)
        {
            byte[] fromBytes = fromEncoding.GetBytes(text);
            byte[] toBytes = Encoding.Convert(fromEncoding, toEncoding, fromBytes);
            return fromEncoding.GetString(toBytes);
        }

        /// <summary>
        /// Returns the file's MD5 as 32 lowercase hex digits, or null when the file cannot be
        /// opened or read. ReadWrite sharing lets it hash the executable while it is running.
        /// </summary>
        public string GetMD5HashFromFile(string file_name)
        {
            try
            {
                System.IO.FileStream fs = new System.IO.FileStream(file_name, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
                MD5 md5 = new MD5CryptoServiceProvider();
                byte[] retVal = md5.ComputeHash(fs);
                fs.Close();
                if (retVal == null)
                {
                    return null;
                }
                return BitConverter.ToString(retVal).Replace("-", "").ToLower();
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Runs on the pool thread before any connection is made. It sends the executable's MD5 to
        /// the update URL: a reply that parses to 0 means no update, and any other value starts a
        /// download of a replacement. Returns true only once the new executable is in place and the
        /// form has been told to close. Every failure returns false, so the chat continues.
        /// </summary>
        private bool CheckUpdate()
        {
            WebClient wc = new WebClient();

            bool err = false;

            WriteInfo("Проверка обновлений...");

            string md5 = GetMD5HashFromFile(Application.ExecutablePath);
            if (md5 == null)
            {
                err = true;
            }
            else
            {
                int isNeedUpdate = 0;
                int DSIZE = 16;
                // An empty Update entry in the INI file falls back to the built-in URL.
                String URL = UpdateURL.Length > 0 ? UpdateURL : "https://club.example:7895/";
                try
                {
                    // The reply is read with one Read of at most 16 bytes and must parse as an
                    // integer. For example, "0" means no update and "1" means an update.
                    // Non-numeric text or a network error sets err.
                    Stream us = wc.OpenRead(URL + "?vcheck=2&md5=" + md5);

                    byte[] buf = new byte[DSIZE];
                    int saved = us.Read(buf, 0, DSIZE);
                    string reply = System.Text.Encoding.ASCII.GetString(buf, 0, saved);
                    us.Close();
                    isNeedUpdate = int.Parse(reply);
                }
                catch (Exception)
                {
                    err = true;
                }

                if (!err)
                {
                    if (isNeedUpdate == 0)
                    {
                        WriteInfo("Обновлений нет :)");
                    }
                    else
                    {
                        WriteInfo("Загрузка...");

                        Stream us = null;
                        try
                        {
                            us = wc.OpenRead(URL + "?download=2");
                        }
                        catch (Exception)
                        {
                        }

                        if (us == null)
                        {
                            err = true;
                        }
                        else
                        {
                            // GetTempFileName creates an empty file. That file is deleted and
                            // opened again with OpenWrite, and the download is copied into it in
                            // 4096-byte chunks until Read returns 0.
                            String tempFile = Path.GetTempFileName();
                            FileStream s = null;
                            try
                            {
                                System.IO.File.Delete(tempFile);

                                s = System.IO.File.OpenWrite(tempFile);
                                byte[] buf = new byte[4096];
                                while (true)
                                {
                                    int saved = us.Read(buf, 0, buf.Length);
                                    if (saved <= 0)
                                    {
                                        break;
                                    }
                                    s.Write(buf, 0, saved);
                                }
                                s.Close();
                                us.Close();

                                // The running executable can be renamed but not overwritten. So it
                                // is moved aside under a .tmp name and the download is moved into
                                // its place. If that second move fails, the original is moved back
                                // before the exception is rethrown. The constructor deletes the
                                // .tmp file on the next start.
                                String oldExecutablePath = System.IO.Path.ChangeExtension(Application.ExecutablePath, "tmp");
                                System.IO.File.Move(Application.ExecutablePath, oldExecutablePath);
                                try
                                {
                                    System.IO.File.Move(tempFile, Application.ExecutablePath);
                                }
                                catch (Exception)
                                {
                                    System.IO.File.Move(oldExecutablePath, Application.ExecutablePath);
                                    throw;
                                }

                                WriteInfo("Обновление успешно установлено. Запустите программу заново.");
                                NeedClose = true;

                                // The dialog and Close must run on the UI thread. NeedClose is
                                // already true, so OnClosing lets the form close instead of hiding
                                // it.
                                EventHandler Handler = delegate
                                {
                                    MessageBox.Show(this, "Обновление успешно установлено !\n\nЗапустите программу заново.", "bm95chat");
                                    Close();
                                };
                                Invoke(Handler);

                                return true;
                            }
                            catch (Exception)
                            {
                                if (s != null)
                                {
                                    s.Close();
                                }
                                us.Close();
                                err = true;
                            }
                        }
                    }
                }
                if (err)
                {
                    WriteError("Произошла ошибка :( Попробуйте загрузить обновление с сайта");
                }
            }
            return false;
        }

        /// <summary>
        /// Body of the background thread. Each pass reconnects if needed, authenticates if needed
        /// and sends a keepalive once a minute. It then waits up to 0.2 s in Select and either
        /// flushes the queued messages or reads one packet. An abort or interrupt ends the thread
        /// quietly.
        /// </summary>
        private void Pool()
        {
            int lastPing = 0;

            Thread.Sleep(1);
            try
            {
                if (CheckUpdate())
                {
                    return;
                }

                while (true)
                {
                    // A missing or dropped socket clears the user list and opens a new connection.
                    // A failed connect waits a minute before the next pass.
                    if (ServerConnection == null || !ServerConnection.Connected)
                    {
                        ClearUserList();
                        try
                        {
                            WriteInfo("Подключение...");
                            ServerConnection = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                            // An empty Server entry in the INI file falls back to the built-in
                            // host; the port is fixed.
                            ServerConnection.Connect(ServerHost.Length > 0 ? ServerHost : "203.0.113.10", 7896);
                            NeedAuth = true;
                            ServerConnection.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, 1);
                        }
                        catch (SocketException)
                        {
                            WriteError("Сервер недоступен. Повторная попытка подключения через несколько секунд.");
                            Thread.Sleep(60000);
                        }
                    }

                    // Packets have a protocol byte, a type byte, a 32-bit length and then the
                    // payload; SendMessage and ReceivePacketAndHandle use the same layout. Here
                    // the payload is the user name and the password, each followed by a zero byte.
                    // For example, "ab" and "cd" give a length of 2 + 2 + 2 = 6 and a 12-byte
                    // packet. BinaryWriter writes char arrays as UTF-8, which matches the byte
                    // count.
                    if (NeedAuth && ServerConnection.Connected)
                    {
                        try
                        {
                            // Reset here so that the first games count after each login arrives
                            // without a notification.
                            FirstGames = true;
                            MemoryStream mstream = new MemoryStream();
                            BinaryWriter writer = new BinaryWriter(mstream);
                            string user = Username;
                            string pass = Password;
                            writer.Write((byte)0x01); // протокол
                            writer.Write((byte)0x01); // пакет аутентификации
                            writer.Write((uint)(Encoding.UTF8.GetByteCount(user) + Encoding.UTF8.GetByteCount(pass) + 2)); // размер пакета
                            writer.Write(user.ToCharArray());
                            writer.Write((byte)0x00);
                            writer.Write(pass.ToCharArray());
                            writer.Write((byte)0x00);
                            byte[] buf = mstream.ToArray();

                            ServerConnection.Send(buf);
                            // Only the third byte of the six-byte reply is checked. 0 means
                            // rejected, and the thread returns, which stops networking. 1 means
                            // accepted. 2 means the user is already online: the code waits a
                            // minute, closes and retries on the next pass. Any other value leaves
                            // NeedAuth set on the open connection, so the credentials are sent
                            // again.
                            byte[] reply = new byte[6];
                            ServerConnection.Receive(reply);

                            byte code = reply[2];
                            if (code == 0x00) // ошибка аутентификации
                            {
                                WriteError("Ошибка авторизации. Проверьте имя пользователя или пароль.");
                                ServerConnection.Close();
                                return;
                            }
                            if (code == 0x01) // успешная аутентификация
                            {
                                WriteInfo("Соединение установлено");
                                NeedAuth = false;
                            }
                            if (code == 0x02) // клиент уже в чате
                            {
                                WriteError("Пользователь уже в сети. Повторная попытка подключения через несколько секунд.");
                                Thread.Sleep(60000);
                                ServerConnection.Close();
                            }
                        }
                        catch (SocketException ex)
                        {
                            WriteError(ex.Message);
                            ServerConnection.Close();
                        }
                    }

                    // Whenever 60 s of TickCount have passed, an empty chat message is sent as a
                    // keepalive. A failed send forces a new connection and a new authentication.
                    if (ServerConnection.Connected && Environment.TickCount - lastPing > 60000)
                    {
                        lastPing = Environment.TickCount;
                        try
                        {
                            SendMessage("");
                        }
                        catch (SocketException)
                        {
                            NeedAuth = true;
                            ServerConnection.Close();
                        }
                    }



                    if (ServerConnection.Connected)
                    {
                        if (!NeedAuth)
                        {
                            // Select removes from each list every socket that is not ready, so a
                            // later Contains shows which condition fired. Writability is checked
                            // only while the queue is non-empty. Otherwise the socket would report
                            // writable on every pass, and the write branch's continue would keep
                            // the read check from ever running.
                            ArrayList invokeRead = new ArrayList(1);
                            ArrayList invokeWrite = new ArrayList(1);
                            ArrayList invokeError = new ArrayList(1);
                            invokeRead.Add(ServerConnection);
                            if (Messages.Count > 0)
                            {
                                // есть активные сокеты на проверку только записи
                                invokeWrite.Add(ServerConnection);
                            }
                            invokeError.Add(ServerConnection);
                            // The timeout is in microseconds, so 200000 is 0.2 s.
                            Socket.Select(invokeRead, invokeWrite, invokeError, 200000);
                            try
                            {
                                if (invokeError.Contains(ServerConnection))
                                {
                                    // корректнее всего было бы соединиться снова
                                    WriteError("Соединение потеряно. Повторная попытка подключения через несколько секунд.");
                                    ServerConnection.Close();
                                    NeedAuth = true;
                                    continue;
                                }
                                // Drains the whole queue, taking one message at a time under the
                                // lock so that OnKeyDown can keep adding. The continue skips the
                                // read check until the next Select.
                                if (invokeWrite.Contains(ServerConnection))
                                {
                                    // пишем, что в очереди есть
                                    while (Messages.Count > 0)
                                    {
                                        string msg;
                                        lock (Messages)
                                        {
                                            msg = Messages[0];
                                            Messages.RemoveAt(0);
                                        }
                                        SendMessage(msg);
                                    }
                                    continue;
                                }
                                // A socket that reports readable with nothing available means the
                                // server closed the connection. A packet is read only once more
                                // than six bytes are buffered, that is, the header plus at least
                                // one payload byte.
                                if (invokeRead.Contains(ServerConnection))
                                {
                                    uint available = (uint)ServerConnection.Available;
                                    if (available == 0)
                                    {
                                        WriteError("Соединение потеряно. Повторная попытка подключения через несколько секунд.");
                                        ServerConnection.Close();
                                        Thread.Sleep(60000);
                                        NeedAuth = true;
                                    }
                                    if (available > 6)
                                    {
                                        // есть в буфере данные
                                        ReceivePacketAndHandle();
                                    }
                                }
                            }
                            catch (SocketException)
                            {
                                NeedAuth = true;
                                ServerConnection.Close();
                            }
                        }
                    }
                }
            }
            catch (ThreadAbortException)
            {
                return;
            }
            catch (ThreadInterruptedException)
            {
                return;
            }
        }

        /// <summary>
        /// The payload is the Base64 form of the text's UTF-8 bytes, followed by a zero byte, and
        /// the length counts both. For example, "hi" becomes "aGk=", giving a length of 5 and an
        /// 11-byte packet. An empty string gives a length of 1 and serves as the keepalive.
        /// </summary>
        private void SendMessage(string msg)
        {
            string s = ReEncode(Encoding.GetEncoding("windows-1251"), Encoding.UTF8, msg);
            byte[] data = Encoding.UTF8.GetBytes(s);
            string b64s = Convert.ToBase64String(data);
            MemoryStream mstream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(mstream);
            writer.Write((byte)0x01); // протокол
            writer.Write((byte)0x03); // тип данных
            char[] chars = b64s.ToCharArray();
            writer.Write(chars.Length + 1); // размер
            writer.Write(chars);
            writer.Write((byte)0x00);
            byte[] buf = mstream.ToArray();
            ServerConnection.Send(buf);
        }

        /// <summary>
        /// Reads the six-byte header, then loops until the declared payload has arrived or Receive
        /// returns 0. If fewer header bytes arrive, they are dropped and nothing is handled. A
        /// wrong protocol byte closes the socket, and Pool then reconnects.
        /// </summary>
        private void ReceivePacketAndHandle()
        {
            byte[] header = new byte[6];
            int received = ServerConnection.Receive(header);
            if (received == header.Length)
            {
                // The 32-bit length at offset 2, read in the machine's byte order.
                uint dataLength = BitConverter.ToUInt32(header, 2);
                if (header[0] != 0x01)
                {
                    WriteError("Ошибка протокола");
                    ServerConnection.Close();
                    return;
                }
                byte[] data = new byte[dataLength];
                for (int got = 0, r = 1; got < data.Length && r > 0; got += r)
                {
                    r = ServerConnection.Receive(data, got, data.Length - got, SocketFlags.None);
                }
                HandleServerPacket(header, data);
            }
        }

        /// <summary>
        /// Dispatches on the type byte: 5 is the games count, 2 users joined, 4 users left and 3 a
        /// chat line. Other types are ignored.
        /// </summary>
        private void HandleServerPacket(byte[] Header, byte[] Data)
        {
            // The payload starts with a 32-bit count. The first count after login only updates the
            // counter; later ones also show a balloon and play a sound.
            if (Header[1] == 0x05)
            {
                // пакет о количестве игр
                uint gamesCount = BitConverter.ToUInt32(Data, 0);
                SetGamesCount(gamesCount);
                if (!FirstGames)
                {
                    if (cfgNotifies > 0)
                    {
                        NotifyIcon.BalloonTipTitle = "Atomic Bomberman Internet Club";
                        NotifyIcon.BalloonTipText = "Изменен список игр";
                        NotifyIcon.ShowBalloonTip(3000);
                    }
                    if (cfgSounds > 0)
                    {
                        System.Media.SoundPlayer sp = new System.Media.SoundPlayer(Resources.meta_online);
                        sp.Play();
                    }
                }
                FirstGames = false;
            }
            if (Header[1] == 0x02 || Header[1] == 0x04)
            {
                // пакет выхода/входа в чат
                // 02 - вход, 04 - выход
                string data = Encoding.ASCII.GetString(Data);
                // Names are separated by zero bytes. Empty pieces, such as the one after a
                // trailing zero, are skipped.
                foreach (string n in data.Split(new Char[] { '\0' }))
                {
                    if (Header[1] == 0x02)
                    {
                        if (n.Length > 0)
                        {
                            AddUser(n);
                        }
                    }
                    else
                    {
                        if (n.Length > 0)
                        {
                            RemoveUser(n);
                        }
                    }
                }
                return;
            }
            // The payload is the sender's name, a zero byte, then Base64 of the UTF-8 text; for
            // example, "bob\0aGk=\0" shows "bob: hi". Lines with an empty sender or empty text are
            // not shown. Even so, when the form is not active, the sound plays and the window
            // flashes.
            if (Header[1] == 0x03)
            {
                // текст сообщения от пользователя
                string data = Encoding.ASCII.GetString(Data);
                string[] str = data.Split(new Char[] { '\0' });
                if (str.Length > 1)
                {
                    byte[] buf2 = Convert.FromBase64String(str[1]);
                    string m = Encoding.UTF8.GetString(buf2);
                    string s = ReEncode(Encoding.UTF8, Encoding.GetEncoding("windows-1251"), m);
                    if (s.Length > 0 && str[0].Length > 0)
                    {
                        WriteText(str[0] + ": " + s);
                    }
                    if (Form.ActiveForm != this)
                    {
                        if (cfgSounds > 0)
                        {
                            System.Media.SoundPlayer sp = new System.Media.SoundPlayer(Resources.chat_inbound);
                            sp.Play();
                        }
                        FlashMainWindow();
                    }
                }
                return;
            }
        }


        /// <summary>
        /// Enter queues the trimmed text for the pool thread and clears the box; blank input is
        /// dropped. Suppressing the key press keeps Enter from reaching the TextBox.
        /// </summary>
        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                string msg = Message.Text;
                msg = msg.Trim();
                Message.Text = "";
                if (msg.Length > 0)
                {
                    lock (Messages)
                    {
                        Messages.Add(msg);
                    }
                }
                e.SuppressKeyPress = true;
            }
        }

        /// <summary>
        /// Runs only when the close actually goes ahead, which requires NeedClose.
        /// </summary>
        private void OnClosed(object sender, FormClosedEventArgs e)
        {
            PoolThread.Abort();
            this.SaveConfig();
        }

        public void SetIniFile(String IniPath)
        {
            this.IniPath = IniPath;
        }

        public void IniWriteValue(string Section, string Key, string Value)
        {
            WritePrivateProfileString(Section, Key, Value, this.IniPath);
        }

        /// <summary>
        /// Reads into a 255-character buffer, so longer values are cut short. A missing key or file
        /// returns an empty string.
        /// </summary>
        public string IniReadValue(string Section, string Key)
        {
            System.Text.StringBuilder temp = new System.Text.StringBuilder(255);
            GetPrivateProfileString(Section, Key, "", temp, temp.Capacity, this.IniPath);
            return temp.ToString();
        }

        void OnTrayDblClk(object sender, EventArgs e)
        {
            Show();
            Activate();
        }

        /// <summary>
        /// Hides the form to the tray unless an exit was requested, so the window's close button
        /// does not end the program.
        /// </summary>
        void OnClosing(object sender, FormClosingEventArgs e)
        {
            if (!NeedClose)
            {
                this.Hide();
                e.Cancel = true;
            }
        }

        /// <summary>
        /// The tray menu's exit item. It stops the pool thread and sets NeedClose so that OnClosing
        /// lets the close go through.
        /// </summary>
        private void CloseButton_Click(object sender, EventArgs e)
        {
            PoolThread.Abort();
            NeedClose = true;
            Close();
        }

        /// <summary>
        /// The first activation starts the pool thread, so networking begins once the window is
        /// shown.
        /// </summary>
        private void OnActivated(object sender, EventArgs e)
        {
            if (!Started)
            {
                PoolThread.Start();
                Started = true;
            }
            if (!NotifyIcon.Visible)
            {
                NotifyIcon.Visible = true;
            }
        }

        /// <summary>
        /// CheckOnClick has already toggled Checked before Click fires, so the flag follows the new
        /// check state.
        /// </summary>
        private void ToggleSound_Click(object sender, EventArgs e)
        {
            ToolStripMenuItem i = (ToolStripMenuItem)sender;
            if (i.Checked)
            {
                cfgSounds = 1;
            }
            else
            {
                cfgSounds = 0;
            }
        }

        private void ToggleNotifies_Click(object sender, EventArgs e)
        {
            ToolStripMenuItem i = (ToolStripMenuItem)sender;
            if (i.Checked)
            {
                cfgNotifies = 1;
            }
            else
            {
                cfgNotifies = 0;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.MainChat = new System.Windows.Forms.RichTextBox();
            this.UsersList = new System.Windows.Forms.ListView();
            this.colName = new System.Windows.Forms.ColumnHeader();
            this.Message = new System.Windows.Forms.TextBox();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.toolStripStatusLabel1 = new System.Windows.Forms.ToolStripStatusLabel();
            this.GamesCount = new System.Windows.Forms.ToolStripStatusLabel();
            this.NotifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.TrayMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.ToggleNotifies = new System.Windows.Forms.ToolStripMenuItem();
            this.ToggleSound = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.CloseButton = new System.Windows.Forms.ToolStripMenuItem();
            this.statusStrip1.SuspendLayout();
            this.TrayMenu.SuspendLayout();
            this.SuspendLayout();
            // 
            // MainChat
            // 
            this.MainChat.BackColor = System.Drawing.SystemColors.WindowText;
            this.MainChat.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.MainChat.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.MainChat.Location = new System.Drawing.Point(0, 0);
            this.MainChat.Name = "MainChat";
            this.MainChat.ReadOnly = true;
            this.MainChat.Size = new System.Drawing.Size(424, 192);
            this.MainChat.TabIndex = 0;
            this.MainChat.Text = "";
            // 
            // UsersList
            // 
            this.UsersList.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.UsersList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colName});
            this.UsersList.FullRowSelect = true;
            this.UsersList.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            this.UsersList.Location = new System.Drawing.Point(424, 0);
            this.UsersList.Name = "UsersList";
            this.UsersList.Size = new System.Drawing.Size(168, 212);
            this.UsersList.TabIndex = 1;
            this.UsersList.UseCompatibleStateImageBehavior = false;
            this.UsersList.View = System.Windows.Forms.View.Details;
            // 
            // colName
            // 
            this.colName.Width = 167;
            // 
            // Message
            // 
            this.Message.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.Message.Location = new System.Drawing.Point(0, 192);
            this.Message.MaxLength = 2000;
            this.Message.Name = "Message";
            this.Message.Size = new System.Drawing.Size(425, 20);
            this.Message.TabIndex = 2;
            this.Message.KeyDown += new System.Windows.Forms.KeyEventHandler(this.OnKeyDown);
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripStatusLabel1,
            this.GamesCount});
            this.statusStrip1.Location = new System.Drawing.Point(0, 213);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(591, 28);
            this.statusStrip1.SizingGrip = false;
            this.statusStrip1.TabIndex = 3;
            this.statusStrip1.Text = "statusStrip1";
            // 
            // toolStripStatusLabel1
            // 
            this.toolStripStatusLabel1.Name = "toolStripStatusLabel1";
            this.toolStripStatusLabel1.Size = new System.Drawing.Size(85, 23);
            this.toolStripStatusLabel1.Text = "Активных игр: ";
            // 
            // GamesCount
            // 
            this.GamesCount.BorderSides = System.Windows.Forms.ToolStripStatusLabelBorderSides.All;
            this.GamesCount.BorderStyle = System.Windows.Forms.Border3DStyle.Bump;
            this.GamesCount.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.GamesCount.Name = "GamesCount";
            this.GamesCount.Size = new System.Drawing.Size(22, 23);
            this.GamesCount.Text = "0";
            // 
            // NotifyIcon
            // 
            this.NotifyIcon.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
            this.NotifyIcon.ContextMenuStrip = this.TrayMenu;
            this.NotifyIcon.Icon = ((System.Drawing.Icon)(resources.GetObject("NotifyIcon.Icon")));
            this.NotifyIcon.Text = "Atomic Bomberman Internet Club Chat";
            this.NotifyIcon.DoubleClick += new System.EventHandler(this.OnTrayDblClk);
            // 
            // TrayMenu
            // 
            this.TrayMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.ToggleNotifies,
            this.ToggleSound,
            this.toolStripSeparator1,
            this.CloseButton});
            this.TrayMenu.Name = "TrayMenu";
            this.TrayMenu.Size = new System.Drawing.Size(143, 76);
            // 
            // ToggleNotifies
            // 
            this.ToggleNotifies.Checked = true;
            this.ToggleNotifies.CheckOnClick = true;
            this.ToggleNotifies.CheckState = System.Windows.Forms.CheckState.Checked;
            this.ToggleNotifies.Name = "ToggleNotifies";
            this.ToggleNotifies.Size = new System.Drawing.Size(142, 22);
            this.ToggleNotifies.Text = "&Уведомления";
            this.ToggleNotifies.Click += new System.EventHandler(this.ToggleNotifies_Click);
            // 
            // ToggleSound
            // 
            this.ToggleSound.Checked = true;
            this.ToggleSound.CheckOnClick = true;
            this.ToggleSound.CheckState = System.Windows.Forms.CheckState.Checked;
            this.ToggleSound.Name = "ToggleSound";
            this.ToggleSound.Size = new System.Drawing.Size(142, 22);
            this.ToggleSound.Text = "&Звуки";
            this.ToggleSound.Click += new System.EventHandler(this.ToggleSound_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(139, 6);
            // 
            // CloseButton
            // 
            this.CloseButton.Name = "CloseButton";
            this.CloseButton.Size = new System.Drawing.Size(142, 22);
            this.CloseButton.Text = "&Закрыть";
            this.CloseButton.Click += new System.EventHandler(this.CloseButton_Click);
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(591, 241);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.UsersList);
            this.Controls.Add(this.Message);
            this.Controls.Add(this.MainChat);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Form1";
            this.ShowIcon = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.Text = "Atomic Bomberman Internet Club (http://club.example)";
            this.Activated += new System.EventHandler(this.OnActivated);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.OnClosed);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.OnClosing);
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.TrayMenu.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
