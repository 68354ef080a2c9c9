/*
 * Signs this PC on to the device at a given IP through SnmpServer and repeats that sign-on every
 * 10 seconds. It waits on a UdpServer listener thread for a signal, then opens a TCP connection to
 * the device and runs an asynchronous receive loop over it. The constructor builds the sign-on and
 * sign-off messages, and Set must supply the address before Open starts the timer and the
 * listener. UdpServer's TcpSignalStart event leads to TcpStart, then ConnectCallback, then
 * repeated ReceiveCallback calls, which raise Received so the caller can pull bytes with Read.
 * Failures reach callers as string codes through ConnectErrHandler. The message texts,
 * connectionErr, commandCount and revTimer are static, so every instance shares them.
 */
using System;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using BRLog;
using System.IO.Ports;

using System.Runtime.InteropServices;
using System.Timers;
using System.IO;
using System.Globalization;


namespace ZenreNia
{
    /// <summary>
    /// Carries the code string given to ConnectErrHandler. NetWork reuses one instance for every
    /// event, so a handler that keeps it will see later codes overwrite it.
    /// </summary>
    public class ConnectErrorEventArgs : EventArgs
    {

        private string errorCode;

        #region Properties

        public string ErrorCode
        {
            get { return errorCode; }
            set { errorCode = value; }
        }
        #endregion

    }

    /// <summary>
    /// 网络强制性处理类
    /// </summary>
    public class NetWork : IDisposable
    {
        //static member
        public static string connectionErr = "";
        /// <summary>
        /// The OID passed to every SnmpServer.Send call, for both sign-on and sign-off.
        /// </summary>
        private static string faxOid = "1.3.6.1.4.1.2435.2.3.9.2.101.2.12.3.0";
        /// <summary>
        /// {0} is the PC name, {1} this host's IPv4 address and {2} the duration; the port after
        /// the host is fixed text.
        /// </summary>
        private static string msgstr = "TYPE=BR;BUTTON=PCFAX;USER=\"{0}\";HOST={1}:54926;APPNUM=2;DURATION={2};";
        /// <summary>
        /// Size of every receive buffer and every BeginReceive count, so one Read never returns
        /// more than 4000 bytes.
        /// </summary>
        private static int mBufferSize = 4000;
        /// <summary>
        /// Interval of revTimer in milliseconds, restored after each receive.
        /// </summary>
        private const int timeOut = 90000;
        
        //Call_FaxInit() vnComputer vnNetAddress フラグ判断 为了其他程序，只能置成static 的。
        private static string message;
        private static string pcname;
        private static string closeMsg;
        /// <summary>
        /// Counts ReceiveCallback calls across all instances and is never reset here. OnTimedEvent
        /// compares it with 8.
        /// </summary>
        public static int commandCount = 0;
        /// <summary>
        /// Created once, by the first connect that completes, and reused afterwards; its Elapsed
        /// handler stays bound to the instance that created it.
        /// </summary>
        public static System.Timers.Timer revTimer;


        #region DllImport
        /// <summary>
        /// Native call given the device address. Open only checks whether the result equals 106.
        /// </summary>
        [DllImport("BRCUtility.dll", EntryPoint = "GetLangcode", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetLangcode(string lpszToIpAddr);
        #endregion

        #region Member

        /// <summary>
        /// Set by Set. Open returns 1 while this is null or empty, and TcpStart connects to
        /// mFaxPort.
        /// </summary>
        private string mFaxIP;
        private int mFaxPort;


        /// <summary>
        /// Set by Close once the sign-off has been attempted, so a second Close does not send it
        /// again.
        /// </summary>
        private bool isClosed = false;

        private Thread mMainJob;
        /// <summary>
        /// TcpStart and Reset replace this with a new Socket, because a closed .NET Socket cannot
        /// connect again.
        /// </summary>
        private Socket mSock;

        private SnmpServer snmp;
        private UdpServer udp;

        /// <summary>
        /// Holds the last received chunk. ReceiveCallback swaps in the StateObject's own array, and
        /// Read copies from it.
        /// </summary>
        private byte[] mBuffer = new byte[mBufferSize];
        /// <summary>
        /// The array that Read fills and GetReadBuf returns. It is larger than any single receive
        /// of 4000 bytes.
        /// </summary>
        private byte[] bybuf = new byte[8200];
        private System.Timers.Timer monitor = null;
        /// <summary>
        /// Set by TcpStart and cleared by Reset. While it is true, SnmpTimer sends no sign-on.
        /// </summary>
        private bool m_blReceiving;

        /// <summary>
        /// Leaves mSock and the messages unset, so Write returns false. Open then fails at the
        /// sign-on, because Send returns false on an empty message, unless another instance already
        /// set the static message.
        /// </summary>
        public NetWork()
        { }

        public NetWork(string pcName)
        {
            mSock = new Socket(AddressFamily.InterNetwork, SocketType.Stream,
                                       ProtocolType.Tcp);

            string strHostName = Environment.MachineName;
            string strHostIP="";
            // Keeps the last IPv4 address the lookup lists, so on a host with several adapters the
            // message carries that one, and an empty string if none is found.
            IPAddress[] addressList = Dns.GetHostAddresses(strHostName);
            foreach (IPAddress address in addressList)
            {
                // Compares the enum's name, which equals testing for AddressFamily.InterNetwork.
                if (address.AddressFamily.ToString() == "InterNetwork")
                {
                    strHostIP = address.ToString();
                }
            }

            pcname = pcName;
            message = string.Format(CultureInfo.CurrentCulture, msgstr, pcName, strHostIP, 360);//if too small duration, then it will report remaining duration atfer the load of fax
            closeMsg = string.Format(CultureInfo.CurrentCulture, msgstr, pcName, strHostIP, 0);
        }
        #endregion Member

        #region Dispose
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~NetWork()
        {
            Dispose(false);
        }

        ///<summary>
        ///清空的最实质的操作是在这个地方
        ///</summary>
        protected virtual void Dispose(bool disposing)
        {
            // Only the disposing path frees anything. A finalizer call does nothing, because the
            // sockets and timers here are managed objects.
            if (disposing)
            {
                // Free other state (managed objects).
                if (mSock != null)
                {
                    mSock.Close();
                    mSock = null;
                }
                if (udp != null)
                {
                    udp.Dispose();
                    udp = null;
                }
                if (monitor != null)
                {
                    monitor.Dispose();
                    monitor = null;
                }

                if (snmp != null)
                {
                    snmp.Dispose();
                    snmp = null;
                }

                if (mMainJob != null)
                {
                    if (mMainJob.ThreadState == (ThreadState.Running | ThreadState.Background))
                    {
                        try
                        {
                            mMainJob.Abort();
                        }
                        catch
                        {
                        }
                        finally
                        {
                            mMainJob = null;
                        }
                    }
                }
            }
        }
        #endregion

        #region Network

        /// <summary>
        /// Raised with null sender and args after each receive that yields bytes. The handler is
        /// expected to call Read and GetReadBuf.
        /// </summary>
        public event EventHandler<System.IO.Ports.SerialDataReceivedEventArgs> Received;

        public event EventHandler<ConnectErrorEventArgs> ConnectErrHandler;

        /// <summary>
        /// Set by the first EndConnect that succeeds and never cleared here. Write uses it to stop
        /// waiting.
        /// </summary>
        private bool executeConnected = false;
        private ConnectErrorEventArgs eventArgs = new ConnectErrorEventArgs();

        /// <summary>
        /// Must be called before Open, which reads mFaxIP, and before any TCP signal, which uses
        /// mFaxPort.
        /// </summary>
        public void Set(string ip, int port)
        {
            mFaxIP = ip;
            mFaxPort = port;
        }

        /// <summary>
        /// Returns the same array every time; only the first count bytes that Read returned are
        /// meaningful.
        /// </summary>
        public virtual byte[] GetReadBuf()
        {
            return bybuf;
        }

        /// <summary>
        /// Returns 1 when no IP is set or the sign-on gets no reply, and 0 once the timer and
        /// listener thread are running; other exceptions are logged and rethrown as MyException.
        /// After a 1 the SnmpServer and UdpServer stay allocated until Close or Dispose.
        /// </summary>
        public int Open(string modelName)
        {
            try
            {
                if (mFaxIP == null || mFaxIP == "")
                {
                    return 1;
                }
                int LangCode = NetWork.GetLangcode(mFaxIP);
                if (LangCode == 106) //kor
                {
                    // CharCode is static, so this choice applies to every SnmpServer, and it must
                    // be made before Send encodes the message.
                    ZenreNia.SnmpServer.CharCode = CharRecode.Utf8;
                }
                else
                {
                    ZenreNia.SnmpServer.CharCode = CharRecode.Mbs;
                }

                // 10 000 ms interval. System.Timers.Timer repeats by default, so SnmpTimer keeps
                // firing until Close.
                monitor = new System.Timers.Timer(10000);

                snmp = new SnmpServer(modelName);
                udp = new UdpServer(mFaxIP);

                // Binds a local UDP socket aimed at port 161 of the device; Send needs this first.
                snmp.StartSnmp(mFaxIP);
                try
                {
                    // Send makes two preliminary requests and then the SET; false means one of
                    // them got no reply.
                    if (!snmp.Send(faxOid, message))
                    {
                        return 1;
                    }
                }
                catch (Exception ex1)
                {
                    BRLog.Log.Write(ex1.Message + ex1.StackTrace);
                    return 1;
                }
                // The repeat timer is hooked up only after the first sign-on succeeds.
                monitor.Elapsed += new ElapsedEventHandler(SnmpTimer);
                monitor.Start();

                // Subscribing before the thread starts means no signal raised by Run can arrive
                // unhandled.
                udp.TcpSignalStart += new EventHandler<EventArgs>(TcpStart);

                mMainJob = new Thread(new ThreadStart(MainJobProc));
                // A background thread, so it does not keep the process alive.
                mMainJob.IsBackground = true;
                mMainJob.Start();

                return 0; //success 
            }
            catch (Exception ex)
            {
                BRLog.Log.Write(ex.Message + ex.StackTrace);
                throw new BRLog.MyException(ex.Message);
            }

        }

        /// <summary>
        /// Run returns false when another device selected in UserSetting.xml sends a datagram.
        /// udp.Close sets done to true, so done must be cleared again; otherwise the next Run skips
        /// its receive loop, returns true and ends this thread. Retries every half second.
        /// </summary>
        private void MainJobProc()
        {
            bool done = false;
            if (udp != null)
            {
                while ((done == false))
                {
                    done = udp.Run();
                    if ((!done))
                    {
                        udp.Close();
                        Thread.Sleep(500);
                        udp.done = false;
                    }
                }
            }
        }

        /// <summary>
        /// Sends the sign-off while the SNMP socket is still open, then stops the timer, closes
        /// SNMP and UDP, and stops the listener. Errors from the sign-off are swallowed, and the
        /// method returns true whenever it returns.
        /// </summary>
        public bool Close()
        {
            if (snmp != null)
            {
                try
                {
                    if (!isClosed)
                    {
                        snmp.Send(faxOid, closeMsg);
                        BRLog.Log.Write("End connect");
                    }
                }
                catch
                {
                }
            }

            if (monitor != null)
            {
                monitor.Close();
            }

            if (snmp != null)
            {
                isClosed = true;
                snmp.Close();
            }

            if (udp != null)
            {
                // udp.Close sets done and unblocks Run, so MainJobProc's loop can end.
                udp.Close();
            }

            if (mMainJob != null)
            {
                if (mMainJob.ThreadState == (ThreadState.Running | ThreadState.Background))
                {
                    mMainJob.Abort();
                }
            }


            return true;
        }

        /// <summary>
        /// bWait is true from the start of a connect until Reset or a failed connect clears it.
        /// bResetting stops the receive loop from re-arming.
        /// </summary>
        private bool bWait = false;
        private bool bResetting = false;


        /// <summary>
        /// Clearing m_blReceiving lets SnmpTimer resume sign-ons. bResetting stops ReceiveCallback
        /// from re-arming, and clearing bWait lets the next UDP signal connect again. Nothing
        /// changes unless the socket is connected.
        /// </summary>
        public void Reset()
        {
            m_blReceiving = false;
            if (mSock != null && mSock.Connected == true)
            {
                mSock.Shutdown(SocketShutdown.Both);
                // Gives the shutdown a short moment before the socket is closed.
                Thread.Sleep(10);
                mSock.Close();
                mSock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                bResetting = true;
                bWait = false;
            }
        }

        /// <summary>
        /// Returns true when Send reports at least one byte written; Send blocks until the data is
        /// queued.
        /// </summary>
        public bool Write(byte[] buff)
        {
            if (mSock == null)
            {
                return false;
            }

            // Spins with no delay until the socket connects. It returns false only once
            // executeConnected is set, so before any connect has completed there is no timeout.
            while (!mSock.Connected)
            {
                if (executeConnected)
                    return false;
            }


            int op = mSock.Send(buff);
            if (op > 0)
                return true;

            return false;
        }



        /// <summary>
        /// Byte count from the last EndReceive, 0 when the remote side closed.
        /// </summary>
        private int mRecvBuffLength = 0;


        /// <summary>
        /// Copies the last received chunk into bybuf and returns its length. Until the next
        /// ReceiveCallback, each call returns the same chunk again, and it returns 0 while the
        /// socket is not connected.
        /// </summary>
        public int Read()
        {
            if (!mSock.Connected)
            {
                return 0;
            }

            if (mRecvBuffLength > 0)
            {
                Array.Copy(mBuffer, 0, bybuf, 0, mRecvBuffLength);
            }

            return mRecvBuffLength;
        }

        /// <summary>
        /// TPC通讯命令的socket 延时通讯，启动监听处理
        /// </summary>
        private void TcpStart(object sender, EventArgs args)
        {

            // Set before the check, so even an ignored signal stops SnmpTimer's sign-ons.
            m_blReceiving = true;
            // bWait keeps a second signal from opening another connection while one is pending or
            // open. Reset and a failed connect clear it.
            if ((!mSock.Connected && !bWait))
            {
                // The sender must be the UdpServer, whose remoteIp is the address the signal came
                // from.
                IPAddress ipAddr = IPAddress.Parse(((UdpServer)sender).remoteIp);
                IPEndPoint ipe = new IPEndPoint(ipAddr, mFaxPort);

                bResetting = false;
                bWait = true;
                connectionErr = "";
                BRLog.Log.Write(string.Format("Start Connect\tip={0} Port={1}", ipAddr, mFaxPort));
                // Drops whatever socket was there, because a Socket that has failed or closed
                // cannot be reused for a new connect.
                mSock.Close();
                mSock = new Socket(AddressFamily.InterNetwork, SocketType.Stream,
                                           ProtocolType.Tcp);
                // Completion runs ConnectCallback on a thread-pool thread, with the socket passed
                // as the state.
                mSock.BeginConnect(ipe, new AsyncCallback(ConnectCallback), mSock);
                BRLog.Log.Write(string.Format("Connect OK\tip={0} Port={1}", ipAddr, mFaxPort));
            }
        }

        /// <summary>
        /// On failure it reports "9999" and clears bWait so a later signal can retry. On success it
        /// starts the 90-second timer and the receive loop, then waits 5 seconds to see whether any
        /// data arrived.
        /// </summary>
        protected void ConnectCallback(IAsyncResult ar)
        {
            if (ar == null)
            {
                return;
            }

            Socket so = (Socket)(ar.AsyncState);

            try
            {
                so.EndConnect(ar);
                executeConnected = true;
            }
            catch (Exception err)
            {
                BRLog.Log.Write(err.Message + "\r\n" + err.StackTrace);

                // connectionErr is static; TcpStart clears it for each attempt.
                connectionErr = "9999";
                eventArgs.ErrorCode = connectionErr;
                bWait = false;

                if (ConnectErrHandler != null)
                    ConnectErrHandler(this, eventArgs);

                return;
            }
            if (connectionErr.Equals("9999"))//暫時異常
            {
                return;
            }

            // Each connect gets a fresh buffer, which travels with the socket to ReceiveCallback.
            StateObject sobj = new StateObject();
            sobj.WorkSocket = mSock;

            sobj.SetBuffer(new byte[mBufferSize]);

            // "2031" marks that no data has arrived yet on this connection; ReceiveCallback
            // replaces it with "null".
            if (connectionErr == "") connectionErr = "2031";

            if (revTimer == null)
            {
                revTimer = new System.Timers.Timer(timeOut);
                revTimer.Elapsed += new ElapsedEventHandler(OnTimedEvent);
            }
            // Restarting a running timer makes the 90 seconds count from this connect.
            if (revTimer.Enabled)
            {
                revTimer.Stop();
                revTimer.Interval = timeOut;
            }
            //Start timer , in case we don't revcive any data
            revTimer.Start();
            
            so.BeginReceive(sobj.GetBuffer(), 0, mBufferSize, SocketFlags.None, new AsyncCallback(ReceiveCallback), sobj);
            // Blocks this callback thread for 5 seconds. For example, if data arrives after 2
            // seconds, ReceiveCallback has already changed connectionErr and nothing is reported;
            // if none arrives, "2031" is raised.
            Thread.Sleep(5000);
            if (connectionErr == "2031")
            {
                eventArgs.ErrorCode = connectionErr;
                if (ConnectErrHandler != null)
                    ConnectErrHandler(this, eventArgs);
            }
        }


        /// <summary>
        /// Stores the byte count and buffer, raises Received and re-arms itself with the same
        /// StateObject. A zero-byte receive ends the loop and reports "5000".
        /// </summary>
        protected void ReceiveCallback(IAsyncResult ar)
        {
            if (connectionErr == "2031")
            {
                connectionErr = "null";
            }

            if (ar == null)
            {
                return;
            }

            StateObject so = (StateObject)(ar.AsyncState);
            Socket s = so.WorkSocket;
            try
            {
                // Incremented before EndReceive, so a receive that throws is counted too.
                commandCount++;
                mRecvBuffLength = s.EndReceive(ar);
                // Pushes the 90-second deadline forward on every completed receive.
                if (revTimer.Enabled)
                {
                    revTimer.Stop();
                    revTimer.Interval = timeOut;
                    revTimer.Start();
                }
            }
            catch
            {
                // A closed or reset socket: nothing was received, and nothing is re-armed.
                return;
            }

            if (mRecvBuffLength > 0)
            {
                // Takes the StateObject's array itself, not a copy; the re-armed receive writes
                // into that same array.
                mBuffer = so.GetBuffer();

                if (Received != null)
                    Received(null, null);

                // After Reset sets bResetting, no further receive is started on this socket.
                if (!bResetting)
                {
                    try
                    {
                        s.BeginReceive(so.GetBuffer(), 0, mBufferSize, SocketFlags.None, new AsyncCallback(ReceiveCallback), so);
                    }
                    catch { }
                }
            }
            else
            {
                // EndReceive returning 0 means the remote side shut down its sending side.
                eventArgs.ErrorCode = "5000";
                if (ConnectErrHandler != null)
                    ConnectErrHandler(this, eventArgs);
            }
        }

        /// <param name="source">source</param>
        /// <param name="e">e</param>
        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            // Reports "2031" each time the interval passes unless the count is exactly 8. Because
            // the count only grows, a count past 8 reports again at each interval.
            if (commandCount != 8)
            {
                eventArgs.ErrorCode = "2031";
                if (ConnectErrHandler != null)
                    ConnectErrHandler(this, eventArgs);
            }
        }

        /// <param name="source">source</param>
        /// <param name="e">e</param>
        private void SnmpTimer(Object source, ElapsedEventArgs e)
        {
            // Sign-ons repeat only while no TCP signal has arrived since Open or the last Reset. A
            // failed one is reported with the same code as the receive timeout.
            if (!m_blReceiving)
            {
                if (!snmp.Send(faxOid, message))
                {
                    eventArgs.ErrorCode = "2031";
                    if (ConnectErrHandler != null)
                        ConnectErrHandler(this, eventArgs);
                }
            }
        }
        #endregion
    }

    /// <summary>
    /// Pairs the socket being read with the buffer its BeginReceive writes into, passed as the
    /// async state.
    /// </summary>
    public class StateObject
    {
        private Socket _WorkSocket;
        private byte[] _buffer;

        public Socket WorkSocket { get { return _WorkSocket; } set { _WorkSocket = value; } }

        public byte[] GetBuffer()
        {
            return _buffer;
        }

        public void SetBuffer(byte[] value)
        {
            _buffer = value;
        }


    }


}
