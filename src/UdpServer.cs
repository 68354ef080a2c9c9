using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using BRLog;


namespace ZenreNia
{
	/// <summary>
	/// Open binds the given address on UDP 54925. The listener that NetWork runs is Run, in
	/// UdpServer.Listener.cs.
	/// </summary>
	public partial class UdpServer : IDisposable
	{
		private System.Net.Sockets.Socket socket;
        
		/// <summary>
		/// The address passed in, which Open binds.
		/// </summary>
		public System.Net.IPAddress localIpAddr;

        public int port = 54925;

        public bool sendframe = true;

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
				if (sock != null)
				{
					sock.Close();
					sock = null;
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
				BRLog.Log.Write(er.Message + er.StackTrace);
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
			// Closing makes a blocked ReceiveFrom in Run throw. The catch then lets the loop see done.
			if (sock != null)
			{
				sock.Close();
				sock = null;
			}
			return true;
		}

	}
}
