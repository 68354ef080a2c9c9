using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using BRLog;


namespace ZenreNia
{
	/// <summary>
	/// Listens on UDP 54925 for one frame from the device and then raises TcpSignalStart.
	/// </summary>
	public class UdpServer : IDisposable
	{
		public event EventHandler<EventArgs> TcpSignalStart;

		private System.Net.Sockets.Socket socket;
        
		/// <summary>
		/// The address passed in is used both for the bind and as the only accepted sender.
		/// </summary>
		public System.Net.IPAddress localIpAddr;

		public string remoteIp = string.Empty;

        public int port = 54925;

		public bool done = false;
        public bool sendframe = true;

        public UdpServer(string ip)
		{
			localIpAddr = System.Net.IPAddress.Parse(ip);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		~UdpServer()
		{
			Dispose(false);
		}

		///<summary>
		///清空的最实质的操作是在这个地方
		///</summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (socket != null)
				{
					socket.Close();
					socket = null;
				}
			}
		}

		public bool Open()
		{
			try
			{

				socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram,ProtocolType.Udp);
                // ReuseAddress must be set before Bind to take effect.
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
                IPEndPoint ipe = new IPEndPoint(localIpAddr,port);
                socket.Bind(ipe);
			    BRLog.Log.Write("finish open");
				return true;
			}
			catch(Exception er)
			{
            
				BRLog.Log.Write("Open error");
				BRLog.Log.Write(er.Message.ToString() + er.StackTrace.ToString());
				throw new BRLog.MyException("[" + er.Message + "]"+ "Bind port device port is busy!!");                
			}
		}

		public bool Close()
		{
			done = true;
			if (socket != null)
			{
				socket.Close();
				socket = null;
			}
			return true;
		}


		/// <summary>
		/// Returns false when Open fails or a receive throws, including the 10 s timeout. Returns
		/// true once a frame is handled or done is set, so Close from another thread ends the loop.
		/// </summary>
		public bool Run()
		{
            if (socket == null)
            {
                try
                {
                    Open();
                }
                catch (Exception)
                {
                    return false;
                }
            }

            if ((sendframe == true) || (done == true))
            {
                IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                EndPoint tempRemoteEP = (EndPoint)sender;

                byte[] data = new Byte[4096];
                int size;

                socket.ReceiveTimeout = 10000;

                while (!done)
                {
                    try
                    {
                        size = socket.ReceiveFrom(data, ref tempRemoteEP);
                    }
                    catch (Exception er)
                    {
                        BRLog.Log.Write(er.Message.ToString() + er.StackTrace.ToString());
                        return false;
                    }

                    if (!((IPEndPoint)tempRemoteEP).Address.Equals(localIpAddr))
                    {
                        continue;
                    }

                    // data[1] holds the length of the rest, so size must equal it plus the two
                    // header bytes. For example, data[1] = 58 needs a 60-byte datagram. Datagrams
                    // under 56 bytes are ignored.
                    if (size > 55 && size == data[1] + 2)//工作参数修改时,可能导致 "3c 0a 80 00 00 01 9e 03 02 19 01 00 00 19 02 02 19 03"指令混入造成问题
                    {


						// A local copy keeps a handler removed after the check from being called
						// through null.
						EventHandler<EventArgs> DataFrameRecived = TcpSignalStart;
						if (DataFrameRecived != null)
						{

							// Set before raising, because the handler reads remoteIp from the
							// sender.
							remoteIp = ((IPEndPoint)tempRemoteEP).Address.ToString();

							DataFrameRecived(this, new EventArgs());

							// With no subscriber the frame is dropped and listening continues.
							done = true;

						}

					}
				}
			}

			return true;
		}

	}
}
