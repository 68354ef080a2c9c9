// Stand-in for the networked fax device, which is not rebuilt. On a loopback address it is an
// SNMP agent on UDP 161 that answers GET and SET and keeps each SET, sends the fax-arrival
// notice, and serves the fax data on a TCP port: only what ZenreNia's calls need.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs
{
    public class FaxDevice : IDisposable
    {
        private readonly object sync = new object();
        private readonly Socket agent;
        private readonly TcpListener listener;
        private readonly List<string> communities = new List<string>();
        private readonly List<byte[]> values = new List<byte[]>();
        private readonly List<byte> written = new List<byte>();
        private EndPoint lastSetSender;
        private Socket connection;
        private int connections;

        /// <summary>
        /// While set, requests get no reply, as from a device that is switched off.
        /// </summary>
        public volatile bool Silent;

        public int FaxPort { get; private set; }

        /// <param name="address">a loopback address</param>
        /// <param name="faxPort">the TCP port, 0 for any free one</param>
        public FaxDevice(string address, int faxPort)
        {
            IPAddress ip = IPAddress.Parse(address);
            agent = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            agent.Bind(new IPEndPoint(ip, 161));
            listener = new TcpListener(ip, faxPort);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            FaxPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            Start(AgentLoop);
            Start(AcceptLoop);
        }

        /// <summary>The community of each SET, in order.</summary>
        public string[] Communities { get { lock (sync) return communities.ToArray(); } }

        /// <summary>The value bytes of each SET, in order.</summary>
        public byte[][] Values { get { lock (sync) return values.ToArray(); } }

        /// <summary>Each SET's value read as text (USER, HOST, DURATION).</summary>
        public string[] Messages { get { return Values.Select(v => Encoding.UTF8.GetString(v)).ToArray(); } }

        public int Connections { get { lock (sync) return connections; } }

        /// <summary>What the library wrote over TCP.</summary>
        public byte[] Written { get { lock (sync) return written.ToArray(); } }

        /// <summary>
        /// Sends the fax-arrival notice to the address that the last SET came from, on the port
        /// that its HOST names; the text names the HOST address.
        /// </summary>
        public void SendNotice()
        {
            string message;
            EndPoint sender;
            lock (sync)
            {
                message = Encoding.UTF8.GetString(values.Last());
                sender = lastSetSender;
            }
            int start = message.IndexOf("HOST=") + 5;
            string[] host = message.Substring(start, message.IndexOf(';', start) - start).Split(':');
            byte[] notice = Encoding.ASCII.GetBytes("FAX;HOST=" + host[0] + ";");
            agent.SendTo(notice, new IPEndPoint(((IPEndPoint)sender).Address, int.Parse(host[1])));
        }

        public void SendData(byte[] data)
        {
            Socket s;
            lock (sync) s = connection;
            s.Send(data);
        }

        public void CloseConnection()
        {
            Socket s;
            lock (sync) s = connection;
            s.Shutdown(SocketShutdown.Both);
            s.Close();
        }

        public void Dispose()
        {
            agent.Close();
            listener.Stop();
            lock (sync)
            {
                if (connection != null)
                    connection.Close();
            }
        }

        private static void Start(ThreadStart loop)
        {
            new Thread(loop) { IsBackground = true }.Start();
        }

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    Socket s = listener.AcceptSocket();
                    lock (sync)
                    {
                        connection = s;
                        connections++;
                    }
                    Start(() => ReadLoop(s));
                }
            }
            catch (Exception) { }
        }

        private void ReadLoop(Socket s)
        {
            byte[] buffer = new byte[4096];
            try
            {
                int n;
                while ((n = s.Receive(buffer)) > 0)
                {
                    lock (sync) written.AddRange(buffer.Take(n));
                }
            }
            catch (Exception) { }
        }

        private void AgentLoop()
        {
            byte[] buffer = new byte[65536];
            while (true)
            {
                EndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                int n;
                try
                {
                    n = agent.ReceiveFrom(buffer, ref sender);
                }
                catch (Exception)
                {
                    return;
                }
                // Unlike an SNMP agent, which checks the community and gives a request with a
                // wrong one no reply, this stub answers every well-formed request whatever its
                // community; only Silent stops replies.
                byte[] reply = Silent ? null : Answer(buffer, n, sender);
                if (reply != null)
                    agent.SendTo(reply, sender);
            }
        }

        /// <summary>
        /// Decodes one request; returns the GetResponse, or null for a malformed request.
        /// </summary>
        private byte[] Answer(byte[] b, int n, EndPoint sender)
        {
            int pos = 0, start, length, end;
            byte tag;
            if (!ReadTlv(b, ref pos, n, out tag, out start, out length) || tag != 0x30 || pos != n)
                return null;
            pos = start;
            end = start + length;
            int version = pos;
            if (!ReadTlv(b, ref pos, end, out tag, out start, out length) || tag != 0x02)
                return null;
            byte[] versionTlv = Slice(b, version, pos);
            int community = pos;
            if (!ReadTlv(b, ref pos, end, out tag, out start, out length) || tag != 0x04)
                return null;
            byte[] communityTlv = Slice(b, community, pos);
            string communityText = Encoding.ASCII.GetString(b, start, length);
            if (!ReadTlv(b, ref pos, end, out tag, out start, out length) || (tag != 0xa0 && tag != 0xa3) || pos != end)
                return null;
            bool set = tag == 0xa3;
            pos = start;
            end = start + length;
            int requestId = pos;
            if (!ReadTlv(b, ref pos, end, out tag, out start, out length) || tag != 0x02)
                return null;
            byte[] requestIdTlv = Slice(b, requestId, pos);
            for (int i = 0; i < 2; i++)
            {
                if (!ReadTlv(b, ref pos, end, out tag, out start, out length) || tag != 0x02)
                    return null;
            }
            if (!ReadTlv(b, ref pos, end, out tag, out start, out length) || tag != 0x30 || pos != end)
                return null;
            pos = start;
            end = start + length;
            int varbind = pos;
            if (!ReadTlv(b, ref pos, end, out tag, out start, out length) || tag != 0x30 || pos != end)
                return null;
            byte[] varbindTlv = Slice(b, varbind, pos);
            pos = start;
            end = start + length;
            if (!ReadTlv(b, ref pos, end, out tag, out start, out length) || tag != 0x06)
                return null;
            if (!ReadTlv(b, ref pos, end, out tag, out start, out length) || pos != end)
                return null;
            if (set)
            {
                lock (sync)
                {
                    communities.Add(communityText);
                    values.Add(Slice(b, start, start + length));
                    lastSetSender = sender;
                }
            }
            // Unlike an SNMP agent, which answers a GET with the variable's stored value, this
            // stub sets error-status and error-index to 0 and echoes the request's varbind
            // unchanged. A GET therefore gets back whatever value the request carried, and a SET
            // is never refused.
            byte[] zero = { 0x02, 0x01, 0x00 };
            byte[] pdu = Tlv(0xa2, requestIdTlv, zero, zero, Tlv(0x30, varbindTlv));
            return Tlv(0x30, versionTlv, communityTlv, pdu);
        }

        /// <summary>
        /// Reads one TLV from pos; its length, short form or 0x81 or 0x82 and one or two bytes, must
        /// fit before end.
        /// </summary>
        private static bool ReadTlv(byte[] b, ref int pos, int end, out byte tag, out int start, out int length)
        {
            tag = 0;
            start = length = 0;
            if (end - pos < 2)
                return false;
            tag = b[pos++];
            length = b[pos++];
            // BER also allows long-form lengths with three or more length bytes, as 0x83 and up.
            // This stub reads only 0x81 and 0x82 and rejects the rest, so it drops any request
            // whose content reaches 65536 bytes.
            if (length == 0x81 || length == 0x82)
            {
                int count = length - 0x80;
                if (end - pos < count)
                    return false;
                for (length = 0; count > 0; count--)
                    length = length * 256 + b[pos++];
            }
            else if (length > 0x7f)
            {
                return false;
            }
            if (length > end - pos)
                return false;
            start = pos;
            pos += length;
            return true;
        }

        private static byte[] Slice(byte[] b, int from, int to)
        {
            byte[] part = new byte[to - from];
            Buffer.BlockCopy(b, from, part, 0, part.Length);
            return part;
        }

        private static byte[] Tlv(byte tag, params byte[][] parts)
        {
            List<byte> content = parts.SelectMany(p => p).ToList();
            List<byte> tlv = new List<byte> { tag };
            if (content.Count >= 0x100)
                tlv.AddRange(new byte[] { 0x82, (byte)(content.Count >> 8) });
            else if (content.Count >= 0x80)
                tlv.Add(0x81);
            tlv.Add((byte)content.Count);
            tlv.AddRange(content);
            return tlv.ToArray();
        }
    }
}
