/*
 * Listens for UDP datagrams on port 0xd68e and raises TcpSignalStart when the printer's address
 * sends text containing one of this machine's IPv4 addresses, or repeatedly while
 * InSendNet.InSendJob is set. Run blocks its thread, and handlers read remoteIp, which is set just
 * before each raise. A sender found among the selected devices in UserSetting.xml ends Run with
 * false.
 */
namespace ZenreNia
{using BRLog;using System;using System.Collections.Generic;using System.IO;using System.Net;using System.Net.Sockets;using System.Runtime.InteropServices;using System.Text;using System.Threading;using System.Xml;
    public partial class UdpServer:IDisposable
    {private EventHandler<EventArgs> tcpSignalStart;private IPAddress LocalAddr=IPAddress.Any;private int LocalPort=0xd68e;private Socket sock;private static IPEndPoint local;private static EndPoint remote;public event EventHandler<EventArgs> TcpSignalStart{add{EventHandler<EventArgs> current=this.tcpSignalStart;EventHandler<EventArgs> previous;do{previous=current;EventHandler<EventArgs> combined=(EventHandler<EventArgs>)Delegate.Combine(previous,value);current=Interlocked.CompareExchange<EventHandler<EventArgs>>(ref this.tcpSignalStart,combined,previous);}while(current!=previous);}remove{EventHandler<EventArgs> current=this.tcpSignalStart;EventHandler<EventArgs> previous;do{previous=current;EventHandler<EventArgs> combined=(EventHandler<EventArgs>)Delegate.Remove(previous,value);current=Interlocked.CompareExchange<EventHandler<EventArgs>>(ref this.tcpSignalStart,combined,previous);}while(current!=previous);}}public bool done=false;public string remoteIp=string.Empty;private string printerIP;public UdpServer(string mFaxIP)
        {
            this.printerIP=mFaxIP;this.localIpAddr=IPAddress.Parse(mFaxIP);
        }
        
        /// <summary>
        /// Resolves the host name on every call and reports a match when any IPv4 address text of
        /// this machine appears anywhere in the received text.
        /// </summary>
        private bool IsHostIP(string content)
        {string hostName=Dns.GetHostName();IPHostEntry hostEntry=Dns.GetHostEntry(hostName);foreach(IPAddress address in hostEntry.AddressList){if(address.AddressFamily.ToString()=="InterNetwork"){if(content.Contains(address.ToString())){return true;}}}return false;}
        
        /// <summary>
        /// The endpoint text is the address, a colon and the port.
        /// </summary>
        private bool IsPrinterIP(string remoteIP)
        {
            if(remoteIP.StartsWith(this.printerIP+":")){return true;}return false;
        }
        
        private bool IsMonitoredDevice(string remoteip)
        {
            // Rereads the settings file on each call and compares exactly with the sender address,
            // which carries no port.
            List<string> allDeviceIp=GetAllDeviceIp();foreach(string ip in allDeviceIp){if(ip.Equals(remoteip)){return true;}}return false;
        }
        
        /// <summary>
        /// Only an IsSelected value of exactly "True" counts, and the child also needs an Ip
        /// attribute.
        /// </summary>
        private List<string> GetAllDeviceIp()
        {
            // Returns an empty list if the file or node is absent. Any error returns what was
            // gathered so far. Children without IsSelected, comments too, are skipped.
            XmlDocument doc=new XmlDocument();List<string> list=new List<string>();string path=Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);path=Path.Combine(path,@"PCFaxRx\UserSetting.xml");if(!File.Exists(path)){return list;}try{doc.Load(path);XmlNode node=doc.SelectSingleNode("UserSetting/Share/User");if(node==null){return list;}if(node.HasChildNodes){XmlNodeList children=node.ChildNodes;foreach(XmlNode child in children){if((child.Attributes!=null)&&(child.Attributes["IsSelected"]!=null)&&(child.Attributes["IsSelected"].Value=="True")&&(child.Attributes["Ip"]!=null)){list.Add(child.Attributes["Ip"].Value);}}}}catch(Exception){}return list;}
        
        /// <summary>
        /// Returns false when a non-printer sender is a selected device, and true once done is set
        /// or setup fails and is logged.
        /// </summary>
        public bool Run()
        {
            remote=new IPEndPoint(IPAddress.Any,0);sock=new Socket(AddressFamily.InterNetwork,SocketType.Dgram,ProtocolType.Udp);try{
            // A failed bind is retried once with the same options; a second failure reaches the
            // outer catch.
            local=new IPEndPoint(LocalAddr,LocalPort);try{sock.ExclusiveAddressUse=false;sock.SetSocketOption(SocketOptionLevel.Socket,SocketOptionName.ReuseAddress,true);sock.Bind(local);}catch{sock.ExclusiveAddressUse=false;sock.SetSocketOption(SocketOptionLevel.Socket,SocketOptionName.ReuseAddress,true);sock.Bind(local);}
            uint ioctlIn=2147483648;uint ioctlVendor=0x18000000;
            // Builds the Windows SIO_UDP_CONNRESET code: 0x80000000 | 0x18000000 | 12 =
            // 0x9800000C.
            uint udpConnReset=ioctlIn|ioctlVendor|12;
            // Passing false stops an ICMP port-unreachable reply from making ReceiveFrom throw; a
            // SocketException here is ignored.
            try{sock.IOControl((int)udpConnReset,new byte[] {Convert.ToByte(false)},null);}catch(SocketException){}
            // done is checked once per pass, so a ReceiveFrom already blocked must return first;
            // while InSendJob is set, nothing is read and the event fires about every 10 ms.
            while(!done)
            {byte[] buffer=new byte[0x100];if(InSendNet.InSendJob){if(this.tcpSignalStart!=null){this.remoteIp=this.printerIP;this.tcpSignalStart(this,new EventArgs());}Thread.Sleep(10);continue;}
            // All 256 buffer bytes are decoded, trailing zeros included; any error waits 1.5
            // seconds before the next pass.
            try{sock.ReceiveFrom(buffer,ref remote);string content=Encoding.ASCII.GetString(buffer);bool ishost=IsHostIP(content);bool isprinter=IsPrinterIP(remote.ToString());if(ishost&&isprinter){remoteIp=this.printerIP;
            if(this.tcpSignalStart!=null){this.tcpSignalStart(this,new EventArgs());}}else{remoteIp=((IPEndPoint)remote).Address.ToString();if(IsMonitoredDevice(this.remoteIp)){return false;}}}
            catch(SocketException){Thread.Sleep(0x5dc);}catch(Exception){Thread.Sleep(0x5dc);}
            Thread.Sleep(10);
            }}
            catch(Exception exception){Log.Write(exception.Message+exception.StackTrace);}return true;
        }
    }
}
