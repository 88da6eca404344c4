/*
 * Embeds an external communicator application in a display canvas: it finds the program through
 * its App Paths registry entry, starts it with login and network arguments, and then drives it by
 * sending plain-text UDP commands to localhost. Replies arrive on a listening UDP socket on a pool
 * thread and go into a locked command queue. A 500 ms dispatcher timer drains that queue on the UI
 * thread, so all reactions run there. A ping timer checks that the process is alive and starts it
 * again when needed, and it also runs an optional daily restart. Login entries are matched by user
 * and machine MAC, edited through a config popup, and saved back as user-defined XML.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Threading;
using Microsoft.Win32;
using Selsatia.Common.L10N;
using hs_client_framework;

namespace hs_client_quad_vWS
{
    /////////////////////////////////////////////////////////////////////
    // Klasse
    public class CQuadVWS : ILocalizableQuadContent
    {
        /////////////////////////////////////////////////////////////////////
        // private enums
        private enum InstallationState
        {
            /// <summary>
            /// Result of the startup file checks; show() reads it to pick which missing-component
            /// message to display instead of the communicator.
            /// </summary>
            Complete,
            NoTKSC,
            NoECTXT
        }

        /////////////////////////////////////////////////////////////////////
        // public Member
        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Fills the StringBuilder with the path of a shell special folder picked by CSIDL id; only
        /// the common documents folder is requested here.
        /// </summary>
        [DllImport("shell32.dll", SetLastError = true)]
        public static extern int SHGetSpecialFolderPath(
            int hwndOwner,
            StringBuilder lpszPath,
            uint nFolder,
            int fCreate);

        /////////////////////////////////////////////////////////////////////
        // privated Member
        private const uint CSIDL_COMMON_DOCUMENTS = 46;

        private int myId = 0;
        private string myTitel = "";
        private CConfigVWS popupConfig;
        private CPopupMessage popupMessage; 
        private Canvas myDisplay;
        private CButtonData dataBtnConfig = null;
        private CButton myConfigBtn = null;
        private CButtonData dataBtnDeleteAccount = null;
        private CQuadListe lstLogin = null;

        /// <summary>
        /// Runs every 10 seconds, but only between tksc_Ready and tksc_Exit; it drives the liveness
        /// pings and the restart-time check.
        /// </summary>
        private DispatcherTimer pingTimer;
        /// <summary>
        /// Runs every 500 ms from run() until onHaltPlugin and moves queued UDP commands onto the
        /// UI thread.
        /// </summary>
        private DispatcherTimer pollTimer;
        private string myIPAddress = "";
        /// <summary>
        /// These defaults are used when the project data has no valid port attributes; the receive
        /// port is bound locally and both ports are passed to the communicator on its command line.
        /// </summary>
        private int myReceivePort = 55554;
        private int mySendPort = 55555;
        private string myLocalAddress = "";
        private int myDesignType = 1;
        /// <summary>
        /// Either "off" (any case) or a time of day that DateTime.TryParse can read; it is compared
        /// only by hour and minute.
        /// </summary>
        private string myRestartTime = "off";

        private bool myConfigState = false;
        /// <summary>
        /// Set when starting failed for lack of valid login data, so that show() offers the account
        /// button instead of the communicator.
        /// </summary>
        private bool myConfigAccountState = false;
        /// <summary>
        /// Set when account data is saved while config mode is active; the restart then waits until
        /// config mode ends in onSetConfigState.
        /// </summary>
        private bool myRestart = false;

        private InstallationState myInstallationState = InstallationState.NoTKSC;
        private List<TKSLoginData> myLogIns = new List<TKSLoginData>();
        private bool myVisible = false;
        /// <summary>
        /// Tracks whether SHOW was the last visibility command sent, so window restore and ping
        /// recovery bring back only a communicator that was showing.
        /// </summary>
        private bool myCommunicatorIsVisible = false;
        bool isReady = false;
        private bool myAccountCreated = false;
        /// <summary>
        /// Counts ping ticks since the last ACK; tksc_Ack resets it to zero and onPingTimer sets it
        /// to -6 after a restart attempt.
        /// </summary>
        private int pingCount = 0;
        /// <summary>
        /// Counts ping ticks while a restart time is set; the time is checked only on every sixth
        /// tick.
        /// </summary>
        private int myCheckTime = 0;

        private Process myTKSC = null;
        private UdpClient udpClient = null;
        private IPEndPoint endP = null;
        private UdpClient udpServer;
        private UdpState udpState;
        private string myMAC = "";
        private TKSLoginData myLoginData = null;
        /// <summary>
        /// Filled by onReceiveUDP on a pool thread and emptied by CheckCommandQueue on the UI
        /// thread; both lock on the list itself.
        /// </summary>
        List<string> myCommandQueue;
        /// <summary>
        /// While true, a show request is deferred through myWillShow until user data or the first
        /// command from the communicator arrives.
        /// </summary>
        private bool myFirstStart = true;
        private bool myWillShow = false;
        private int myStartUpCounter = 0;

        private Point pos = new Point();

        private string icoConfigureAccount = "";

        /// <summary>
        /// Starts as true, so the first foreground notification only has an effect if it reports
        /// that the window is in the background.
        /// </summary>
        private bool isFront = true;

        /////////////////////////////////////////////////////////////////////
        // public Properties
        public int Id
        {
            get {return myId;}
            set {myId = value;}
        }

        public string _title
        {
            get {return myTitel;}
            set {myTitel = value;}
        }

        /// <summary>
        /// Reacts only to broadcasts with message id "1-6" and maps the value to one communicator
        /// action; unknown values are ignored. Exceptions, such as the "#no..." exceptions thrown
        /// by tksc_Start when login data is missing, are logged and not passed on to the caller.
        /// </summary>
        public void onBroadcast(string _msg, string _value)
        {
            if (_msg == "1-6")
            {
                try
                {
                    switch (_value)
                    {
                        case "START":
                            tksc_Start();
                            break;
                        case "EXIT":
                            tksc_Exit();
                            break;
                        case "SHOW":
                            tksc_Show();
                            break;
                        case "HIDE":
                            tksc_Hide();
                            break;
                        case "TEST":
                            bringOnTop();
                            break;
                        case "CLICK":
                            tksc_Click();
                            break;
                    }
                }
                catch (Exception ex)
                {
                    CLog.logError(0, "TKS-C", ex);
                }
            }
        }

        ///////////////////////////////////////////////////////////////////
        // privated Methoden
        private delegate void DlgVWSCommand();

        public void onAbortAction()
        {
            if (popupConfig != null) popupConfig.hide();
            if (popupMessage != null) popupMessage.abort();
        }

        /// <summary>
        /// Stops both timers and unhooks them, asks the communicator to quit, then closes both
        /// sockets. Closing the listening socket makes the pending BeginReceive complete with an
        /// exception, and that ends the receive loop in onReceiveUDP.
        /// </summary>
        public void onHaltPlugin()
        {
            pingTimer.Stop();
            pingTimer.Tick -= onPingTimer;

            pollTimer.Stop();
            pollTimer.Tick -= onPollTimer;
            pollTimer = null;

            try
            {
                // The finally block makes sure the sockets are closed even if sending QUIT throws
                // something other than the socket exceptions that tksc_Exit catches.
                tksc_Exit();
            }
            finally
            {
                try
                {
                    udpServer.Close();
                }
                catch (SocketException) { }

                try
                {
                    udpClient.Close();
                }
                catch (SocketException) { }
            }
        }

        /// <summary>
        /// Entering config mode hides the communicator and shows the login list and config button,
        /// but only when the panel is visible. Leaving config mode removes those controls, then
        /// either applies a restart that was deferred by onSetupOk or shows the communicator again.
        /// </summary>
        public void onSetConfigState(bool _state)
        {
            myConfigState = _state;
            // Any pending account-configuration request is dropped when the config mode changes.
            myConfigAccountState = false;
            tksc_Hide();

            if (_state && myVisible)
            {
                ShowConfigTouch();
            }
            else
            {
                if (myLoginData != null) ClearConfigTouch();

                if (myRestart)
                {
                    tksc_Restart();
                }
                else
                {
                    if (myVisible) 
                        tksc_Show();
                }
            }
        }

        /// <summary>
        /// Reads the design XML by visiting every element under the root until the root's end tag.
        /// Each known element name fills one setting, and unknown elements are skipped. Elements
        /// for popups and buttons are passed to their own parsers, which read from the same reader
        /// position.
        /// </summary>
        public void onDesignData(byte[] _data)
        {
            XmlReader reader = XmlReader.Create(new MemoryStream(_data));

            reader.MoveToContent();
            if (reader.IsEmptyElement) return;
            String curElem = reader.Name;

            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.EndElement)
                {
                    if (reader.Name == curElem) break;
                }

                if (reader.NodeType == XmlNodeType.Element)
                {
                    switch (reader.Name)
                    {
                        case "qc_design":
                            int type = 1;
                            // TryParse keeps the previous design type when the attribute is
                            // missing or not an integer; for example, type="abc" leaves it at 1.
                            if (int.TryParse(reader.GetAttribute("type"), out type)) myDesignType = type;
                            myRestartTime = reader.GetAttribute("restart");
                            break;

                        case "btn_config":
                            dataBtnConfig = new CButtonData(reader);
                            break;

                        case "popup_config":
                            CConfigVWS.loadXmlData(reader);
                            break;

                        case "popup_message":
                            popupMessage = new CPopupMessage();
                            popupMessage.onDesignData(reader);
                            break;

                        case "btn_delete_account":
                            dataBtnDeleteAccount = new CButtonData(reader);
                            break;

                        case "icons":
                            icoConfigureAccount = reader.GetAttribute("configure_account");
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Reads the server address and the two UDP ports from the login element; each port keeps
        /// its default when its attribute does not parse as an integer.
        /// </summary>
        public void onProjectData(byte[] _data)
        {
            XmlReader reader = XmlReader.Create(new MemoryStream(_data));

            reader.MoveToContent();
            if (reader.IsEmptyElement) return;
            String curElem = reader.Name;

            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.EndElement)
                {
                    if (reader.Name == curElem) break;
                }

                if (reader.NodeType == XmlNodeType.Element)
                {
                    switch (reader.Name)
                    {
                        case "settings":
                            break;

                        case "login":
                            myIPAddress = reader.GetAttribute("ipaddress");
                            int port;
                            if (int.TryParse(reader.GetAttribute("receive_port"), out port)) myReceivePort = port;
                            if (int.TryParse(reader.GetAttribute("send_port"), out port)) mySendPort = port;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the login list from the user XML. Every "login" element at any depth under the
        /// root becomes one entry; the mute and main-station flags default to false when they are
        /// missing or invalid. The current user's entry for this machine is selected afterwards
        /// even when the data was empty, and in that case the list keeps its previous contents.
        /// </summary>
        public void onUserDefData(byte[] _data)
        {
            try
            {
                if (_data != null && _data.Length != 0)
                {
                    XmlReader reader = XmlReader.Create(new MemoryStream(_data));

                    reader.MoveToContent();
                    if (!reader.IsEmptyElement)
                    {
                        // The list is cleared only when the root has content, so an empty root
                        // element leaves the earlier entries in place.
                        myLogIns.Clear();

                        String curElem = reader.Name;
                        TKSLoginData data = null;
                        while (reader.Read())
                        {
                            if (reader.NodeType == XmlNodeType.EndElement)
                            {
                                if (reader.Name == curElem) break;
                            }

                            if (reader.NodeType == XmlNodeType.Element)
                            {
                                switch (reader.Name)
                                {
                                    case "login":
                                        data = new TKSLoginData(reader.GetAttribute("mac"),
                                                                reader.GetAttribute("qcuser"),
                                                                reader.GetAttribute("username"),
                                                                reader.GetAttribute("password"));

                                        bool flag = false;
                                        // TryParse sets flag to false on failure, so a missing
                                        // send_mute attribute does not carry over the value of a
                                        // previous element.
                                        bool.TryParse(reader.GetAttribute("send_mute"), out flag);
                                        data.SendMute = flag;
                                        bool.TryParse(reader.GetAttribute("is_mainstation"), out flag);
                                        data.CanBringToFront = flag;

                                        myLogIns.Add(data);
                                        break;
                                }
                            }
                        }
                    }
                }

                myLoginData = GetLogInData(CQuadEnvironment._item.currentUser);
                // Clearing this lets a later show() call tksc_Show directly instead of deferring
                // it.
                myFirstStart = false;
            }

            catch (Exception ex)
            {
                CLog.logError(0, "TKS-C", "onUserDefData", ex);
            }
        }

        /// <summary>
        /// Serializes all login entries, including those of other machines, as userdef/logins and
        /// uploads them under this plugin's id. onUserDefData reads the same shape back.
        /// </summary>
        private void writeUserDefData()
        {
            try
            {
                MemoryStream strm = new MemoryStream();
                XmlWriter writer = XmlWriter.Create(strm);

                writer.WriteStartDocument();
                writer.WriteStartElement("userdef");

                writer.WriteStartElement("logins");

                foreach (TKSLoginData data in myLogIns)
                {
                    data.WriteToXML(writer);
                }
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Close();

                CQuadEnvironment._item.uploadUserDef(myId, strm.ToArray());
            }
            catch (Exception ex)
            {
                CLog.logError(0, "TKS-C", ex);
            }
        }

        /// <summary>
        /// Stores the id used for uploads and the title exposed through _title.
        /// </summary>
        public void init(int _id, string _titel)
        {
            myId = _id;
            myTitel = _titel;
        }

        /// <summary>
        /// Sets up the plugin in this order: the command queue first, because the poll timer starts
        /// at once and reads it; then the popups, the local MAC and host address, and the UDP
        /// listener. Last, it checks the installation and starts the communicator only when both
        /// the program and EC.txt exist. A failure to open the listener is logged and setup
        /// continues without incoming commands.
        /// </summary>
        public void run(Canvas _display)
        {
            try
            {
                myCommandQueue = new List<string>();

                pingTimer = new DispatcherTimer();
                pingTimer.Interval = new TimeSpan(0, 0, 0, 10, 0);
                pingTimer.Tick += new EventHandler(onPingTimer);

                pollTimer = new DispatcherTimer();
                pollTimer.Interval = new TimeSpan(0, 0, 0, 0, 500);
                pollTimer.Tick += new EventHandler(onPollTimer);
                pollTimer.Start();

                CQuadEnvironment._item.registerForegroundChange(foregroundChanged);

                popupConfig = new CConfigVWS();
                popupConfig.run();
                if (popupMessage != null) popupMessage.run();

                // Cached for filtering the login list; GetLogInData asks for the MAC again each
                // time it is called.
                myMAC = NetUtils.RequestMACAddress();

                myDisplay = _display;
                pos = new Point();
                IPHostEntry hostEntry = Dns.GetHostByName(Dns.GetHostName());
                // The first address returned for the host is used as the local address. It is
                // passed to the communicator with /H and compared against the address part of
                // incoming commands.
                myLocalAddress = hostEntry.AddressList[0].ToString();

                try
                {
                    udpClient = new UdpClient();

                    endP = new IPEndPoint(IPAddress.Any, myReceivePort);
                    udpServer = new UdpClient(endP);

                    udpState = new UdpState();
                    udpState.endP = endP;
                    udpState.udp = udpServer;

                    // Starts the receive loop; each completed receive in onReceiveUDP starts the
                    // next one.
                    udpServer.BeginReceive(new AsyncCallback(onReceiveUDP), udpState);

                    CLog.logInfo(0, "TKS-C", "UDP-Server now listening on Port " + myReceivePort.ToString());
                }
                catch (Exception ex)
                {
                    CLog.logError(0, "TKS-C", "run", ex);
                }

                string ecPath = GetCommonDocumentsFolder();
                ecPath += "\\SELSATIA\\TKS-Communicator\\EC.txt";
                CLog.logInfo(0, "TKS-C", "EC-Path = " + ecPath);

                bool tksc = File.Exists(GetTKSPath());
                bool ec = File.Exists(ecPath);

                if (tksc && ec)
                {
                    myInstallationState = InstallationState.Complete;
                    tksc_TryStart();
                }
                else if (tksc)
                    myInstallationState = InstallationState.NoECTXT;
                else
                    myInstallationState = InstallationState.NoTKSC;

            }
            catch (Exception ex)
            {
                CLog.logError(0, "TKS-C", ex);
            }
        }

        /// <summary>
        /// Marks the panel visible and then picks one view: a missing-component message, the config
        /// controls, the account button when there is no usable login, or the communicator itself.
        /// On a first start, before user data has arrived, the show is deferred by setting
        /// myWillShow.
        /// </summary>
        public void show(int _pos)
        {
            myVisible = true;

            if (myInstallationState != InstallationState.Complete)
            {
                if (myInstallationState == InstallationState.NoTKSC)
                {
                    CLog.logInfo(0, "TKS-C", "TKS-C not exists");
                    popupMessage.onStart(myDisplay, "#1-6.No_TKSC_Header", "#1-6.No_TKSC_Body");
                }
                else if (myInstallationState == InstallationState.NoECTXT)
                {
                    CLog.logInfo(0, "TKS-C", "EC.TXT not exists");
                    popupMessage.onStart(myDisplay, "#1-6.No_EC_Header", "#1-6.No_EC_Body");
                }
            }
            else
            {
                try
                {
                    // The window events keep the communicator's position and visibility in step
                    // with the main window while the panel is shown; clear() unhooks them.
                    CQuadEnvironment._item.mainWindow.LocationChanged += new EventHandler(onLocationChanged);
                    CQuadEnvironment._item.mainWindow.StateChanged += new EventHandler(onStateChanged);

                    if (myConfigState) 
                    {
                        ShowConfigTouch();
                    }
                    else if (myLoginData == null || myConfigAccountState)
                    {
                        ShowConfigAccount();
                    }
                    else if (!myFirstStart)
                        tksc_Show();
                    else
                        myWillShow = true;

                }
                catch (Exception ex)
                {
                    CLog.logError(0, "TKS-C", ex);
                    clear();
                }
            }

            myFirstStart = false;
        }

        /// <summary>
        /// Hides the communicator and removes the window handlers and config controls. Removing a
        /// new delegate instance works because delegates are equal when they have the same target
        /// and method.
        /// </summary>
        public void clear()
        {
            myVisible = false;

            try
            {
                tksc_Hide();
                CQuadEnvironment._item.mainWindow.LocationChanged -= new EventHandler(onLocationChanged);
                CQuadEnvironment._item.mainWindow.StateChanged -= new EventHandler(onStateChanged);

                ClearConfigTouch();
            }
            catch (Exception ex)
            {
                CLog.logError(0, "TKS-C", ex);
            }
        }

        /// <summary>
        /// Acts only when the foreground state actually changes. Coming to the front shows the
        /// communicator only if the panel is visible, while going to the back always hides it.
        /// </summary>
        public void foregroundChanged(bool _isFront)
        {
            CLog.logInfo(0, "TKS-C", "foregroundChanged = " + _isFront.ToString());

            try
            {
                if (isFront != _isFront)
                {
                    isFront = _isFront;
                    if (_isFront)
                    {
                        if (myVisible) tksc_Show();
                    }
                    else tksc_Hide();
                }
            }
            catch (Exception ex)
            {
                CLog.logError(0, "TKS-C", ex);
            }
        }

        /// <summary>
        /// Restarts the communicator so that it gets the new language code through /L, then
        /// localizes the popup and rebuilds the list texts.
        /// </summary>
        public void OnCultureChanged(CultureEventArgs args)
        {
            tksc_Restart();
            if (popupConfig != null) popupConfig.Localize();
            if (lstLogin != null) lstLogin.setDataList(getLoginList(), 0, onConfigureAccount, onDeleteAccount, false);
        }

        /////////////////////////////////////////////////////////////////////
        // privated Methoden

        private void onPingTimer(object sender, EventArgs e)
        {
            try
            {
                // With no ACK, the count reaches 3 on the third tick. That tick tries a restart
                // instead of pinging and sets the count to -6, so the next attempt comes nine
                // ticks (about 90 s) later. Any ACK sets the count back to 0.
                pingCount++;

                CLog.logInfo(0, "TKS-C", "PingCount = " + pingCount.ToString());

                // Reaches 3 only on the same tick as the restart attempt, so a communicator that
                // was showing is told to show again.
                if (pingCount > 2)
                {
                    if (myVisible && myCommunicatorIsVisible) 
                        tksc_Show();
                }


                if (pingCount == 3)
                {
                    tksc_TryStart();    
                    pingCount = -6;
                }
                else tksc_Ping();


            }
            catch (Exception ex)
            {
                CLog.logError(0, "TKS-C", ex);
            }

            // Check RestartTime
            try
            {
                // Because of myCheckTime, the restart time is compared once per six ticks, about
                // once a minute, and it matches when both hour and minute are equal.
                if (myRestartTime.ToLower() != "off")
                {
                    myCheckTime++;
                    if (myCheckTime > 5)
                    {
                        myCheckTime = 0;
                        DateTime t;
                        if (DateTime.TryParse(myRestartTime, out t))
                        {
                            if ((t.Hour == DateTime.Now.Hour))
                            {
                                if ((t.Minute == DateTime.Now.Minute))
                                {
                                    // After a restart the counter becomes -8500, so the next
                                    // comparison needs about 8506 more ticks, roughly 23.6 hours
                                    // at 10 s each. This keeps the same minute from matching
                                    // twice.
                                    myCheckTime -= 8500;
                                    tksc_Restart();
                                }
                            }
                        }
                        else
                        {
                            CLog.logInfo(0, "TKS-C", "RestartTime invalid: " + myRestartTime);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                CLog.logError(0, "TKS-C", "RestartTime invalid: " + myRestartTime, ex);
            }
        }

        /// <summary>
        /// Takes at most one command under the lock and processes it outside the lock.
        /// ProcessCommand calls back here, so one poll tick works through everything that is
        /// queued.
        /// </summary>
        private void CheckCommandQueue()
        {
            if (myCommandQueue.Count > 0)
            {
                CLog.logInfo(0, "TKS-C", "CommandQueue = " + myCommandQueue.Count.ToString());
                string cmd;
                lock (myCommandQueue)
                {
                    cmd = myCommandQueue[0];
                    myCommandQueue.RemoveAt(0);
                }
                ProcessCommand(cmd);
            }
        }

        /// <summary>
        /// Before handling any command, it performs a show that was deferred during the first
        /// start, because receiving a command means the communicator is running. ACK marks the
        /// communicator ready and resets the ping counter. "TKS-C" only marks it ready. Error and
        /// update messages are taken off the queue without any action.
        /// </summary>
        private void ProcessCommand(string _cmd)
        {
            if (myWillShow)
            {
                tksc_Show();
                myWillShow = false;
            }

            myFirstStart = false;

            switch (_cmd)
            {
                case "ACK":
                    tksc_Ready();
                    tksc_Ack();
                    break;
                case "CLICK":
                    tksc_Click();
                    break;

                case "INVITE":
                    tksc_Invite();
                    break;

                case "BYE":
                    tksc_Bye();
                    break;

                case "TKS-C":
                    //startet TKS-C neu (nach einem nicht sauberen beenden
                    tksc_Ready();
                    break;
                case "ERROR_TIMEOUT":
                    break;

                case "ERROR_LOGIN":
                    break;

                case "ERROR_LICENCE":
                    break;

                case "UPDATE":
                    break;
            }

            CheckCommandQueue();
        }


        private void onPollTimer(object sender, EventArgs e)
        {
            CheckCommandQueue();
            // Asks WPF to re-evaluate command CanExecute states. It runs here on the UI thread
            // every poll tick.
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Runs on a pool thread. A datagram is ASCII "COMMAND ADDRESS"; a command with no address
        /// is accepted, and one with an address is accepted only when it matches myLocalAddress.
        /// For example, "ACK" alone makes Split return one element, so reading index 1 throws, the
        /// address stays empty and ACK is queued.
        /// </summary>
        private void onReceiveUDP(IAsyncResult ar)
        {
            UdpClient udp = ((UdpState)ar.AsyncState).udp;
            IPEndPoint ep = ((UdpState)ar.AsyncState).endP;

            try
            {
                byte[] rec = udp.EndReceive(ar, ref ep);
                string msg = Encoding.ASCII.GetString(rec);

                string ip = "";
                string cmd = "";
                try
                {
                    // The command is assigned before the address is read, so it stays set when
                    // there is no second token.
                    cmd = msg.Split(' ')[0];
                    ip = msg.Split(' ')[1];
                }
                catch 
                {
                    ip = "";
                    CLog.logInfo(0, "TKS-C", "Command without IP-Address");
                } 

                if (myLocalAddress == ip || ip == "")
                {
                    CLog.logInfo(0, "TKS-C", "received: " + msg);
                    lock (myCommandQueue) myCommandQueue.Add(cmd);
                }

                // Re-arms the receive for the next datagram. A socket or disposed exception skips
                // this line and ends the loop, which is what happens once onHaltPlugin closes the
                // socket.
                udp.BeginReceive(new AsyncCallback(onReceiveUDP), udpState);
            }

            catch (SocketException)
            {
                // Do not thing
            }

            catch (ObjectDisposedException)
            {
                // Do not thing
            }
        }

        private void SendTKSC(string _cmd)
        {
            SendTKSC(_cmd, mySendPort);
        }

        /// <summary>
        /// Sends the ASCII command to localhost on the given port without waiting for a reply.
        /// Socket and disposed errors are ignored, other errors are logged, and in every case a
        /// short send (bytes sent not equal to the length) is logged.
        /// </summary>
        private void SendTKSC(string _cmd, int _port)
        {
            CLog.logInfo(0, "TKS-C", "UDP Send (Port " + _port.ToString() + "): " + _cmd);
            
            byte[] sendBytes = Encoding.ASCII.GetBytes(_cmd);

            int sent = 0;

            try
            {
                if (udpClient != null)
                    sent = udpClient.Send(sendBytes, sendBytes.Length, "localhost", _port);
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
            catch (Exception ex)
            {
                CLog.logError("TKS-C", "Error on send UDP: ", ex);
                CLog.logInfo("TKS-C", "Error on send UDP: " + ex.ToString());

            }
            finally
            {
                if (sendBytes.Length != sent)
                    CLog.logInfo("TKS-C", "UDP-Send (Error): " + sendBytes.Length.ToString() + " / " + sent.ToString());
            }
        }

        /// <summary>
        /// Kills every process with the given name; the first failure stops the loop and is
        /// ignored.
        /// </summary>
        private void Kill(string _procName)
        {
            Process[] procs = Process.GetProcessesByName(_procName);

            try
            {
                foreach (Process p in procs)
                {
                    p.Kill();
                }
            }
            catch { }
        }

        /// <summary>
        /// Calls SetForegroundWindow on the main window of each process with the given name; errors
        /// are ignored.
        /// </summary>
        private void ActivateApplication(string _procName)
        {
            Process[] procs = Process.GetProcessesByName(_procName);

            try
            {
                foreach (Process p in procs)
                {
                    SetForegroundWindow(p.MainWindowHandle);
                }
            }
            catch { }

        }

        /// <summary>
        /// Returns the common documents path from the shell, or an empty string when the buffer is
        /// left untouched.
        /// </summary>
        private string GetCommonDocumentsFolder()
        {
            var builder = new StringBuilder(1024);
            SHGetSpecialFolderPath(0, builder, CSIDL_COMMON_DOCUMENTS, 0);

            return builder.ToString();
        }

        /// <summary>
        /// Returns true when at least one process with the given name is running.
        /// </summary>
        private bool ProcessExists(string _procName)
        {
            bool result = false;

            Process[] procs = Process.GetProcessesByName(_procName);

            try
            {
                foreach (Process p in procs)
                {
                    result = true;
                }
            }
            catch { }

            return result;
        }


        /// <summary>
        /// Stops pinging and clears the ready flag before asking the communicator to quit, so a
        /// late ACK goes through tksc_Ready again. QUIT is sent only when this instance has started
        /// a process.
        /// </summary>
        private void tksc_Exit()
        {
            pingTimer.Stop();
            isReady = false;

            if (myTKSC != null)
            {
                byte[] sendBytes = Encoding.ASCII.GetBytes("QUIT");
                try
                {
                    udpClient.Send(sendBytes, sendBytes.Length, "localhost", mySendPort);
                }
                catch (SocketException) { /*Do nothing*/ }
                catch (ObjectDisposedException) { /*Do nothing*/ }
            }
        }

        internal void onConfirm(bool _ok)
        {
            CMessageBox._item.hide();
        }

        /// <summary>
        /// Launches a new communicator process. A running instance is first sent NOOSSTART, given
        /// three seconds, and then killed; the sleep blocks the calling thread. Missing program
        /// path, user name or password throws an exception with a "#" key, which tksc_TryStart
        /// catches. Command-line switches carry the design type, server address, quoted
        /// credentials, local address, language code, both ports and a full-screen flag.
        /// </summary>
        private void tksc_Start()
        {
            string sPath = GetTKSPath();

            if (ProcessExists("tks-communicator"))
            {
                SendTKSC("NOOSSTART", mySendPort);
                Thread.Sleep(3000);

                CLog.logInfo(0, "TKS-C", "Kill process");
                Kill("tks-communicator");
            }



            if (sPath == "")
            {
                CLog.logInfo(0, "TKS-C", "ApplicationPath not valid");
                throw new Exception("#noAppPath");
            }

            if (myLoginData == null || myLoginData.Username == "")
            {
                throw new Exception("#noUserName");
            }

            if (myLoginData.Password == "")
            {
                throw new Exception("#noPassword");
            }

            isReady = false;

            if (myTKSC != null) myTKSC.Dispose();
            myTKSC = new Process();
            myTKSC.StartInfo.FileName = sPath;

            int fSize = 0;
            // /T is 1 when the environment's ScreenMode is not its default value and 0 otherwise.
            if (CQuadEnvironment._item.ScreenMode != default(ScreenMode)) fSize = 1;

            myTKSC.StartInfo.Arguments = " /D=" + myDesignType +
                                         " /I=" + myIPAddress + 
                                         " /U=" + QuoteArgument(myLoginData.Username) +
                                         " /P=" + QuoteArgument(myLoginData.Password) +
                                         " /H=" + myLocalAddress + 
                                         " /L=" + CTranslate.translate("#1-6.lcode") +
                                         " /S=" + myReceivePort +
                                         " /R=" + mySendPort +
                                         " /T=" + fSize;


            CLog.logInfo(0, "TKS-C", myTKSC.StartInfo.FileName);
            // The quoted password in the logged arguments is replaced with asterisks, so the log
            // never contains the clear password.
            CLog.logInfo(0, "TKS-C", "Parameter: " + myTKSC.StartInfo.Arguments.Replace(" /P=" + QuoteArgument(myLoginData.Password), " /P=***"));
            myTKSC.Start();           
        }

        /// <summary>
        /// Does nothing while config mode is active. Otherwise it broadcasts visibility and places
        /// the window over the display, 40 units below its top. For example, a display 800 wide and
        /// 600 high with both scales at 1.25 sends SIZE|1000|700, because (600-40)×1.25 = 700.
        /// </summary>
        private void tksc_Show()
        {
            if (!myConfigState)
            {
                CQuadEnvironment._item.sendBroadcast("tksc.visible", "true");
                CLog.logInfo(0, "TKS-C", "Move");
                tksc_Move();
                CLog.logInfo(0, "TKS-C", "Size");
                SendTKSC("SIZE|" + ((int)(myDisplay.ActualWidth * CQuadEnvironment._item.scaleWidth)).ToString() +
                    "|" + ((int)((myDisplay.ActualHeight - 40) * CQuadEnvironment._item.scaleHeight)).ToString());
                CLog.logInfo(0, "TKS-C", "Show");
                SendTKSC("SHOW");
                myCommunicatorIsVisible = true;
            }
        }

        /// <summary>
        /// Quits and starts the communicator again, then waits 500 ms on the calling thread before
        /// sending the show commands if the panel is visible.
        /// </summary>
        private void tksc_Restart()
        {
                myRestart = false;
                tksc_Exit();
                tksc_TryStart();
                Thread.Sleep(500);
            if (myVisible) tksc_Show();
        }

        /// <summary>
        /// Converts the screen origin into display coordinates, which gives the negative of the
        /// display's screen position. That value is scaled and negated. For example, a display at
        /// screen (200,100) with scale 1 gives pos (-200,-100), so x = -200 and y = -140, and
        /// MOVE|200|140 is sent.
        /// </summary>
        private void tksc_Move()
        {
            try
            {
                pos.X = 0;
                pos.Y = 0;
                
                pos = myDisplay.PointFromScreen(pos);

                int x = (int)(pos.X * CQuadEnvironment._item.scaleWidth);
                int y = (int)((pos.Y - 40) * CQuadEnvironment._item.scaleHeight);

                SendTKSC("MOVE|" + (0 - x).ToString() + "|" + (0 - y).ToString());
            }
            catch (Exception ex)
            {
                CLog.logError("TKS - Move", ex);
            }
        }

        private void onLocationChanged(object sender, EventArgs e)
        {
            tksc_Move();
        }

        /// <summary>
        /// Runs only for the first ACK or "TKS-C" after a start. It puts the communicator's
        /// visibility in step with the panel and starts the ping timer; later ACKs only reset the
        /// ping count.
        /// </summary>
        private void tksc_Ready()
        {
            if (!isReady)
            {
                if (myVisible)
                {
                    tksc_Show();
                }
                else if (!isFront)
                {
                    tksc_Hide();
                }

                isReady = true;
                CLog.logInfo(0, "TKS-C", "Start Ping-Timer");
                pingTimer.Start();
            }
        }

        /// <summary>
        /// Minimizing the main window always hides the communicator; any other state shows it again
        /// only if it was showing before.
        /// </summary>
        private void onStateChanged(object sender, EventArgs e)
        {
            WindowState state = CQuadEnvironment._item.mainWindow.WindowState;
            if (state == WindowState.Minimized) tksc_Hide();
            else
            {
                if (myVisible && myCommunicatorIsVisible) tksc_Show();
            }
        }

        private void tksc_Click()
        {
            //Reset Inactive Timer
            CLog.logInfo(0, "TKS-C", "Reset Timeout MyTouch");
            // Communicator activity counts as user input for the host's inactivity timeout.
            CQuadEnvironment._item.resetMyTouchTimeout();
        }

        private void tksc_Ack()
        {
            pingCount = 0;
        }

        /// <summary>
        /// An incoming call mutes audio and brings the plugin to the front, each depending on its
        /// flag in the active login.
        /// </summary>
        private void tksc_Invite()
        {
            CLog.logInfo(0, "TKS-C", "INVITE");

            if (myLoginData != null && myLoginData.SendMute) CQuadEnvironment._item.sendBroadcast("audio.mute", "on");
            if (myLoginData != null && myLoginData.CanBringToFront)
            {
                bringOnTop();
                CLog.logInfo(0, "TKS-C", "...bring On Top");
            }
        }

        /// <summary>
        /// Unmutes only when the login asked for muting on invite, and always broadcasts the end of
        /// the call.
        /// </summary>
        private void tksc_Bye()
        {
            if (myLoginData != null && myLoginData.SendMute) CQuadEnvironment._item.sendBroadcast("audio.mute", "off");

            CQuadEnvironment._item.sendBroadcast("tks", "bye");
        }

        private void tksc_Ping()
        {
            SendTKSC("PING");
        }

        /// <summary>
        /// Always sends HIDE and broadcasts invisibility, even when the communicator is not
        /// showing. In non-default screen modes it also gives focus back to the host application's
        /// window.
        /// </summary>
        private void tksc_Hide()
        {
            CQuadEnvironment._item.sendBroadcast("tksc.visible", "false");
            SendTKSC("HIDE");

            myCommunicatorIsVisible = false;

            if (CQuadEnvironment._item.ScreenMode != default(ScreenMode))
                ActivateApplication("hs_client_net");
        }

        /// <summary>
        /// With no login while visible, it offers the account button instead of starting. A start
        /// failure sets myConfigAccountState, so a later show() asks for account data; when the
        /// panel is visible it asks at once.
        /// </summary>
        private void tksc_TryStart()
        {
            if (myLoginData == null && myVisible)
            {
                ShowConfigAccount();
                return;
            }

            try
            {
                tksc_Start();
            }
            catch (Exception ex)
            {
                CLog.logError(0, "TKS-C", ex);
                myConfigAccountState = true;
                if (myVisible) ShowConfigAccount();
            }
        }

        /// <summary>
        /// Brings this plugin to the top and clears popups only when the active login is allowed to
        /// come to the front; errors are logged.
        /// </summary>
        private void bringOnTop()
        {
            try
            {
                if (myLoginData.CanBringToFront)
                {
                    CQuadEnvironment._item.onTopAndClearPopups(this);
                }
            }
            catch (Exception ex)
            {
                CLog.logError(0, "TKS-C", "bringOnTop", ex);
            }
        }

        /// <summary>
        /// For example, ab"c becomes "ab\"c" and a\ becomes "a\\", so the program reads them back
        /// exactly as ab"c and a\.
        /// </summary>
        private string QuoteArgument(string _value)
        {
            // One argument as the command line splits it: backslashes before a quote or at the end
            // are doubled and quotes are escaped, so spaces and quotes stay inside the value.
            return "\"" + Regex.Replace(Regex.Replace(_value, "(\\\\*)\"", "$1$1\\\""), "(\\\\+)$", "$1$1") + "\"";
        }

        /// <summary>
        /// Returns the default value of the program's App Paths key under the local machine
        /// registry, or an empty string when the key or the value does not exist.
        /// </summary>
        private string GetTKSPath()
        {
            RegistryKey regKey = Registry.LocalMachine;
            string sKeyName = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\tks-communicator.exe";

            RegistryKey regApp = regKey.OpenSubKey(sKeyName, false);
            if (regApp != null)
            {
                return (String)regApp.GetValue("", "");
            }
            return "";
        }


        /////////////////////////////////////////////////////////////////////
        // LogInData
        /////////////////////////////////////////////////////////////////////

        private TKSLoginData GetLogInData(string _qcUser)
        {
            // An entry matches only when both the host user and this machine's MAC are equal, so
            // the same user can have different logins on different machines.
            string mac = NetUtils.RequestMACAddress();

            foreach (TKSLoginData data in myLogIns)
            {
                if (data.QCUser == _qcUser && data.MAC == mac)
                {
                    return data;
                }
            }
            return null;
        }

        /// <summary>
        /// Creates the list control only once; it shows this machine's logins with per-line
        /// configure and delete callbacks.
        /// </summary>
        private void ShowLoginList()
        {
            if (lstLogin == null)
            {
                lstLogin = new CQuadListe();
                lstLogin.show(myDisplay, false, dataBtnDeleteAccount, false, true);
                lstLogin.setDataList(getLoginList(), 0, onConfigureAccount, onDeleteAccount, false);
            }
        }

        private void ClearLoginList()
        {
            if (lstLogin != null)
            {
                lstLogin.clear(myDisplay);
                lstLogin = null;
            }
        }

        /// <summary>
        /// Lists only entries for the cached MAC, in list order; GetAccountByIndex counts them the
        /// same way, so a clicked line maps to the right entry.
        /// </summary>
        public List<CListeDataItem> getLoginList()
        {
            List<CListeDataItem> result = new List<CListeDataItem>();
            foreach (TKSLoginData data in myLogIns)
            {
                if (data.MAC == myMAC)
                {
                    CListeDataItem item = new CListeDataItem();
                    item.myText1 = CTranslate.translate("#1-6.User");
                    item.myText2 = data.QCUser;
                    item.myIcon = icoConfigureAccount;
                    result.Add(item);
                }
            }
            return result;
        }

        /////////////////////////////////////////////////////////////////////
        // ConfigButton
        /////////////////////////////////////////////////////////////////////

        private void ShowConfigButton(CButton.DelegateOnClick _onClick)
        {
            ClearConfigButton();

            if (dataBtnConfig != null)
            {
                myConfigBtn = new CButton(dataBtnConfig);
                
                myConfigBtn.run(myDisplay, _onClick);
            }
        }

        private void ClearConfigButton()
        {
            if (myConfigBtn != null)
            {
                myConfigBtn.clear();
                myConfigBtn = null;
            }
        }

        
        /////////////////////////////////////////////////////////////////////
        // ConfigTouch
        /////////////////////////////////////////////////////////////////////

        private void ShowConfigTouch()
        {
            // Has an effect only in config mode; it shows the login list together with a button
            // for editing the current user's account.
            if (myConfigState)
            {
                ShowLoginList();
                ShowConfigButton(onBtnConfigClick);
            }
        }

        private void ClearConfigTouch()
        {
            ClearConfigButton();
            ClearLoginList();
        }

        private void onBtnConfigClick()
        {
            // In config mode a missing login is created and added to the list at once, before the
            // popup opens; onSetupAbort then re-selects through GetLogInData.
            ClearConfigButton();

            if (myLoginData == null)
            {
                myLoginData = new TKSLoginData(CQuadEnvironment._item.currentUser);
                myLogIns.Add(myLoginData);
            }

            ConfigureAccount(myLoginData);
        }

        /////////////////////////////////////////////////////////////////////
        // ConfigAccountScene
        /////////////////////////////////////////////////////////////////////
        private void ShowConfigAccount()
        {
            ShowConfigButton(onBtnConfigAccountClick);

        }

        private void ClearConfigAccount()
        {
            ClearConfigButton();
        }

        /// <summary>
        /// Outside config mode a new login is only marked as created; onSetupOk adds it to the list
        /// when the popup is confirmed, so cancelling leaves the list unchanged.
        /// </summary>
        private void onBtnConfigAccountClick()
        {
            ClearConfigButton();

            if (myLoginData == null)
            {
                myLoginData = new TKSLoginData(CQuadEnvironment._item.currentUser);
                myAccountCreated = true;
            }

            ConfigureAccount(myLoginData);
        }

        /// <summary>
        /// Makes the edited entry the active login, shows the on-screen keyboard for the popup, and
        /// wires the confirm and cancel callbacks before opening the popup.
        /// </summary>
        private void ConfigureAccount(TKSLoginData _data)
        {
            myLoginData = _data;
            CTastatur._item.show(popupConfig);
            popupConfig._onOk = onSetupOk;
            popupConfig._onAbort = onSetupAbort;

            popupConfig.show(_data);
        }

        private void onConfigureAccount(int _topLine, int _clickLine)
        {
            myLoginData = GetAccountByIndex(_clickLine);
            if (myLoginData != null)
            {
                ConfigureAccount(myLoginData);
            }
        }

        /// <summary>
        /// Removes the clicked entry, refreshes the list, saves all logins, and then selects the
        /// current user's login again, which is null when that was the one deleted.
        /// </summary>
        private void onDeleteAccount(int _topLine, int _clickLine)
        {
            myLoginData = GetAccountByIndex(_clickLine);
            myLogIns.Remove(myLoginData);

            lstLogin.setDataList(getLoginList(), 0, onConfigureAccount, onDeleteAccount, false);
            writeUserDefData();

            myLoginData = GetLogInData(CQuadEnvironment._item.currentUser);
        }

        /// <summary>
        /// Copies the popup values into the active login and adds it to the list when it was newly
        /// created. It then saves, selects the current user's login again, and restarts the
        /// communicator, either now or when config mode ends.
        /// </summary>
        public void onSetupOk(TKSLoginData _data)
        {
            myConfigAccountState = false;

            CTastatur._item.hide();

            myLoginData.Assign(_data);
            if (myAccountCreated)
            {
                myLogIns.Add(myLoginData);
                myAccountCreated = false;
            }

            writeUserDefData();
            myLoginData = GetLogInData(CQuadEnvironment._item.currentUser);

            if (myConfigState)
            {
                myRestart = true;
            }
            else
            {
                tksc_Restart();
            }
        }

        /// <summary>
        /// Discards any unsaved new login by selecting from the saved list again; with no login
        /// left, the account button is shown again.
        /// </summary>
        public void onSetupAbort()
        {
            CTastatur._item.hide();

            myLoginData = GetLogInData(CQuadEnvironment._item.currentUser);
            if (myLoginData != null)
            {
                myConfigAccountState = false;
            }
            else ShowConfigAccount();
        }

        /// <summary>
        /// Counts the entries that belong to this machine's cached MAC.
        /// </summary>
        private int AccountCount()
        {
            int result = 0;

            foreach (TKSLoginData data in myLogIns)
            {
                if (data.MAC == myMAC) result++;
            }

            return result;
        }

        /// <summary>
        /// Counts only this machine's entries. For example, with entries A(this MAC), B(other),
        /// C(this MAC), index 1 skips B and returns C; an index beyond the count returns null.
        /// </summary>
        private TKSLoginData GetAccountByIndex(int _idx)
        {
            int nr = -1;
            foreach (TKSLoginData data in myLogIns)
            {
                if (data.MAC == myMAC) nr++;
                if (nr == _idx) return data;
            }
            return null;
        }
    }
}
