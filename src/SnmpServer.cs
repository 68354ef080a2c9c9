/*
 * Sends a text message to a device as SNMP over UDP port 161. Two fixed requests go first, then a
 * SET packet made from a byte template with the message appended. Because the message length
 * varies, pcNameJudge works out how many bytes each of five nested BER length fields needs,
 * BufferChange widens a copy of the template to match, and Send writes the lengths in. The
 * constructor picks one of two templates from the registry, using offset to account for the
 * one-byte difference between them. StartSnmp must run before Send, and Close or Dispose releases
 * the socket.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Runtime.InteropServices;
using Microsoft.Win32;


namespace ZenreNia
{
    /// <summary>
    /// Each Request waits up to 800 ms per attempt and makes at most seven attempts.
    /// </summary>
    public class SnmpServer : IDisposable
    {

        // definition
        
        public const int LCTYPE = 4100;

        /// <summary>
        /// Static and set by NetWork.Open, so it applies to every instance.
        /// </summary>
        public static CharRecode CharCode = CharRecode.Utf8;


        /// <summary>
        /// GetSpecifyCompanyName reads one of these two paths, chosen by OS bitness.
        /// </summary>
        private const string COMPANYMODELLISTPATH = @"SOFTWARE\Brother\InstalledInformation\ModelList";
        private const string COMPANYMODELLISTPATH64BIT = @"SOFTWARE\Wow6432Node\Brother\InstalledInformation\ModelList";

        [DllImport("kernel32.dll")]
        static public extern int GetSystemDefaultLCID();

        [DllImport("kernel32.dll", SetLastError = true)]
        static public extern int GetLocaleInfo(int Local, int LCType,
                                        [Out] System.Text.StringBuilder lpLCData, int cchData);

        /// <summary>
        /// Index 0 and 1 hold the preliminary requests. Index 2 holds the SET header, which each
        /// Send replaces with a freshly widened copy.
        /// </summary>
        private List<byte[]> lstTransBuffer = new List<byte[]>();

        private System.Net.Sockets.Socket socket;
        private System.Net.IPAddress ipAddr;
        private System.Net.IPEndPoint ipe;

        /// <summary>
        /// The insert counts from pcNameJudge. The zeros added by the constructor are replaced
        /// before any use.
        /// </summary>
        private List<int> pjs = new List<int>();

        /// <summary>
        /// 0 or -1: the second SET template is one byte shorter ahead of every length field after
        /// the first.
        /// </summary>
        private int offset;

        /// <summary>
        /// The SET template as built, before any length is widened.
        /// </summary>
        private byte[] tranbuffer2;

        /// <summary>
        /// Four characters of the constant path, uppercased, compared against the company subkey
        /// name found for the model.
        /// </summary>
        private string privateCommunityOEMName = COMPANYMODELLISTPATH64BIT.Substring(COMPANYMODELLISTPATH64BIT.Length - 7, 4).ToUpper();




        /// <param name="modelName"></param>
        public SnmpServer(string modelName)
        {

            // A match selects the shorter template and offset -1. An empty name, returned when
            // nothing is found, selects offset 0.
            offset = privateCommunityOEMName == GetSpecifyCompanyName(modelName).ToUpper() ? -1 : 0;

            byte[] tranbuffer0 = {0x30, 0x2C, 0x02, 0x01, 0x00, 0x04, 0x06, 0x70, 0x75, 0x62, 0x6c, 0x69, 0x63, 0xa0, 0x1f, 0x02,
							     0x04, 0x36, 0xff, 0x3d, 0x03, 0x02, 0x01, 0x00, 0x02, 0x01, 0x00, 0x30, 0x11, 0x30, 0x0f, 0x06,
							     0x0b, 0x2b, 0x06, 0x01, 0x02, 0x01, 0x2b, 0x05, 0x01, 0x01, 0x02, 0x01, 0x05, 0x00};
            // Sent unchanged by SendCommon(0) before every SET.
            lstTransBuffer.Add(tranbuffer0);


            byte[] tranbuffer1 = {0x30, 0x2d, 0x02, 0x01, 0x00, 0x04, 0x06, 0x70, 0x75, 0x62, 0x6c, 0x69, 0x63, 0xa0, 0x20, 0x02,
								 0x04, 0x3e, 0x33, 0x1d, 0x9f, 0x02, 0x01, 0x00, 0x02, 0x01, 0x00, 0x30, 0x12, 0x30, 0x10, 0x06,
							     0x0c, 0x2b, 0x06, 0x01, 0x02, 0x01, 0x2b, 0x07, 0x01, 0x01, 0x04, 0x01, 0x01, 0x05, 0x00};
            // Sent unchanged by SendCommon(1), one second after request 0.
            lstTransBuffer.Add(tranbuffer1);



            // The first template is 53 bytes and the second 52.
            if (offset == 0)
            {
                tranbuffer2 = new byte[]{0x30, 0x8d, 0x02, 0x01, 0x00, 0x04, 0x08, 0x69, 0x6e, 0x74, 0x65, 0x72, 0x6e, 0x61, 0x6c, 0xa3,
								 0x7E, 0x02, 0x04, 0x05, 0x9e, 0x2d, 0xbb, 0x02, 0x01, 0x00, 0x02, 0x01, 0x00, 0x30, 0x70, 0x30,
							     0x6E, 0x06, 0x10, 0x2b, 0x06, 0x01, 0x04, 0x01, 0x93, 0x03, 0x02, 0x03, 0x09, 0x02, 0x65, 0x02, 
								 0x0c, 0x03, 0x00, 0x04, 0x5a};
            }
            else
            {
                tranbuffer2 = new byte[]{0x30, 0x8d, 0x02, 0x01, 0x00, 0x04, 0x07, 0x70, 0x72, 0x69, 0x76, 0x61, 0x74, 0x65, 0xa3, 0x7E,
								 0x02, 0x04, 0x05, 0x9e, 0x2d, 0xbb, 0x02, 0x01, 0x00, 0x02, 0x01, 0x00, 0x30, 0x70, 0x30, 0x6E,
							     0x06, 0x10, 0x2b, 0x06, 0x01, 0x04, 0x01, 0x93, 0x03, 0x02, 0x03, 0x09, 0x02, 0x65, 0x02, 0x0c, 
								 0x03, 0x00, 0x04, 0x5a};
            }


            lstTransBuffer.Add(tranbuffer2);


            for(int i = 0; i < 4; i++)
            {
                pjs.Add(0);
            }
             
        }



        /// <param name="modelname"></param>
        public string GetSpecifyCompanyName(string modelname)
        {
            List<string> companylist = new List<string>();
            string companyname = string.Empty;
            RegistryKey companyregkey = null;

            try
            {
                // The 32-bit view is reached through the Wow6432Node path explicitly rather than
                // through a registry view option.
                if (Environment.Is64BitOperatingSystem)
                {
                    companyregkey = Registry.LocalMachine.OpenSubKey(COMPANYMODELLISTPATH64BIT);
                }
                else
                {
                    companyregkey = Registry.LocalMachine.OpenSubKey(COMPANYMODELLISTPATH);
                }

                if (companyregkey == null)
                {
                    return companyname;
                }

                companylist = companyregkey.GetSubKeyNames().ToList();
                companyregkey.Close();

                RegistryKey modellistkey = null;
                List<string> modellist = new List<string>();


                foreach (string company in companylist)
                {
                    if (Environment.Is64BitOperatingSystem)
                    {
                        modellistkey = Registry.LocalMachine.OpenSubKey(COMPANYMODELLISTPATH64BIT + @"\" + company);
                    }
                    else
                    {
                        modellistkey = Registry.LocalMachine.OpenSubKey(COMPANYMODELLISTPATH + @"\" + company);
                    }

                    if (modellistkey != null)
                    {
                        modellist = modellistkey.GetSubKeyNames().ToList();
                        modellistkey.Close();

                        foreach (string model in modellist)
                        {
                            if (model.Contains(modelname))
                            {
                                return company;
                            }
                        }
                    }
                }
            }
            catch
            {
                //no thing to do 
            }

            return companyname;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~SnmpServer()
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

        /// <summary>
        /// 执行方法
        /// </summary>
        /// <param name="ip"></param>
        public bool StartSnmp(string ip)
        {
            this.ipAddr = IPAddress.Parse(ip);
            this.ipe = new IPEndPoint(this.ipAddr, 161);

            socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

            EndPoint ep = new IPEndPoint(IPAddress.Any, 0);
            socket.Bind(ep);
            // Bounds each ReceiveFrom in Request to 800 ms.
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 800);
            return true;
        }
      
        /// <summary>
        /// Each attempt resends the request and waits for one datagram. A reply from another
        /// endpoint counts as an attempt and triggers a resend, and a timeout throws a
        /// SocketException that is swallowed. After the seventh failed attempt it returns null;
        /// otherwise it returns a copy of the reply, whose content is not checked.
        /// </summary>
        private byte[] Request(byte[] buffer, int bufferLength)
        {
            int receiveLen = 0;
            int count = 0;
            int retryTime = 6;
            // 65536 bytes holds any UDP datagram.
            byte[] receiveData = new byte[65536];
            EndPoint epSender = new IPEndPoint(IPAddress.Any, 0);

            while (true)
            {
                try
                {
                    socket.SendTo(buffer, bufferLength, SocketFlags.None, ipe);
                    receiveLen = socket.ReceiveFrom(receiveData, ref epSender);
                }
                catch (SocketException) { }

                if (receiveLen > 0)
                {
                    // IPEndPoint equality compares both address and port, so the reply must come
                    // from port 161 of the device.
                    if (!epSender.Equals(this.ipe))
                    {
                        count++;
                        if(count > retryTime) return null;
                        continue;
                    }
                    byte[] reply = new byte[receiveLen];
                    System.Buffer.BlockCopy(receiveData, 0, reply, 0, receiveLen);
                    return reply;
                }
                count++;
                if(count > retryTime)
                {
                    break;
                }
            }

            return null;

        }

        /// <summary>
        /// True when request i got any reply. Exceptions other than socket timeouts, such as using
        /// the socket after Close, are logged and rethrown as MyException.
        /// </summary>
        private bool SendCommon(int i)
        {
            byte[] receiveInfo;
            try
            {
                receiveInfo = this.Request(this.lstTransBuffer[i], this.lstTransBuffer[i].Length);
            }
            catch (Exception er)
            {
                BRLog.Log.Write(er.Message);
                throw new BRLog.MyException(er.Message);
            }
            if (receiveInfo == null) return false;
            return true;
        }

        /// <summary>
        /// 執行方法
        /// </summary>
        /// <param name="strOid"></param>
        /// <param name="message"></param>
        public bool Send(String strOid, String message)
        {
            if (String.IsNullOrEmpty(message)) return false;

            int loop = 0;
            while(loop < 2)
            {
                if (!SendCommon(loop)) return false;
                System.Threading.Thread.Sleep(1000);
                loop++;
            }

            byte[] receiveInfo;
            byte[] messageByte;

            if (SnmpServer.CharCode == CharRecode.Utf8)
            {
                messageByte = Encoding.UTF8.GetBytes(message);
            }
            else
            {
                StringBuilder lCData = new StringBuilder(10);
                GetLocaleInfo(GetSystemDefaultLCID(), LCTYPE, lCData, 10);
                // int.Parse throws if the locale text is not a number, and that exception leaves
                // Send.
                int codePage = int.Parse(lCData.ToString());
                messageByte = Encoding.GetEncoding(codePage).GetBytes(message);
            }

            // Each message is judged by its own length, and the template widened afresh from its
            // original bytes.
            pjs = this.pcNameJudge(tranbuffer2.Length + messageByte.Length, this.offset);
            this.BufferChange(pjs, this.offset);

            // lstTransBuffer[2] is now the widened header, and the message follows it directly.
            int bufferLength = lstTransBuffer[2].Length + messageByte.Length;
            
            byte[] buffer = new Byte[bufferLength];
            Buffer.BlockCopy(lstTransBuffer[2], 0, buffer, 0, lstTransBuffer[2].Length);
            Buffer.BlockCopy(messageByte, 0, buffer, lstTransBuffer[2].Length, messageByte.Length);


            // Each write stores a BER length: the count of bytes after that length byte. pjs adds
            // the bytes inserted before it. Example with offset 0 and a 100-byte message: pjs
            // 1,1,0,0,0, template 55 bytes, bufferLength 155, buffer[2]=152, buffer[18]=136,
            // buffer[32]=122, buffer[34]=120, buffer[54]=100.
            SetLength(buffer, 1 + pjs[0], bufferLength - 2 - pjs[0]);
            SetLength(buffer, 16 + this.offset + pjs[0] + pjs[1], bufferLength - 17 - this.offset - pjs[0] - pjs[1]);
            SetLength(buffer, 30 + this.offset + pjs[0] + pjs[1] + pjs[2], bufferLength - 31 - this.offset - pjs[0] - pjs[1] - pjs[2]);
            SetLength(buffer, 32 + this.offset + pjs[0] + pjs[1] + pjs[2] + pjs[3], bufferLength - 33 - this.offset - pjs[0] - pjs[1] - pjs[2] - pjs[3]);
            SetLength(buffer, 52 + this.offset + pjs[0] + pjs[1] + pjs[2] + pjs[3] + pjs[4], bufferLength - 53 - this.offset - pjs[0] - pjs[1] - pjs[2] - pjs[3] - pjs[4]);


            try
            { receiveInfo = this.Request(buffer, bufferLength); }
            catch (Exception er)
            {
                BRLog.Log.Write(er.Message);
                throw new BRLog.MyException(er.Message);
            }

            if (receiveInfo == null) return false;
            return true;
        }


        /// <summary>
        /// Inserts count bytes at pos, the first 128 plus count, and shifts the rest. In BER, 0x81
        /// means one length byte follows, which is how lengths of 128–255 are written, and 0x82
        /// two, for 256 and up.
        /// </summary>
        private byte[] AddByte(byte[] by, int pos, int count)
        {
            byte[] newBy = new Byte[by.Length + count];

            Buffer.BlockCopy(by, 0, newBy, 0, pos);
            newBy[pos] = (byte)(128 + count);
            Buffer.BlockCopy(by, pos, newBy, pos + count, by.Length - pos);
            return newBy;
        }

        /// <summary>
        /// Writes a length whose last byte is at pos; a two-byte length has its high byte before it.
        /// </summary>
        private void SetLength(byte[] buffer, int pos, int length)
        {
            // Example: length 300 with a two-byte field gives buffer[pos]=44 and buffer[pos-1]=1.
            buffer[pos] = (byte)length;
            if (length > 255) buffer[pos - 1] = (byte)(length >> 8);
        }

        /// <summary>
        /// Starts from tranbuffer2 each time, so insertions never pile up across Sends. Each later
        /// position adds the counts already inserted, because every insertion shifts the bytes
        /// after it.
        /// </summary>
        private void BufferChange(List<int> results, int offset)
        {
            byte[] buffer = new Byte[tranbuffer2.Length];
            tranbuffer2.CopyTo(buffer, 0);

            if (results[0] > 0)
            {
                buffer = AddByte(buffer, 1, results[0]);
            }

            if (results[1] > 0)
            {
                buffer = AddByte(buffer, 16 + offset + results[0], results[1]);
            }
            if (results[2] > 0)
            {
                buffer = AddByte(buffer, 30 + offset + results[0] + results[1], results[2]);
            }
            if (results[3] > 0)
            {
                buffer = AddByte(buffer, 32 + offset + results[0] + results[1] + results[2], results[3]);
            }
            if (results[4] > 0)
            {
                buffer = AddByte(buffer, 52 + offset + results[0] + results[1] + results[2] + results[3], results[4]);
            }

            lstTransBuffer[2] = buffer;

            return;
        }

        /// <summary>
        /// The bytes to insert for each of the five lengths, the message's own last: 0, 1 or 2.
        /// Each first threshold is 128 plus the header bytes ahead of its field, less 2. For
        /// example, length-2-offset ≥ 143 is the same as length-17-offset ≥ 128. Each second
        /// threshold is 256 the same way, less the bytes inserted inside that field by then.
        /// </summary>
        private List<int> pcNameJudge(int length, int offset)
        {
            List<int> results = new List<int>();

            int body = length - 2;
            int judge = 0;
            judge = (body < 128) ? 0 : (body < 252) ? 1 : 2; // intenal body length

            int judge1 = 0;

            judge1 = ((length - 2 - offset) < 143) ? 0 : ((length - 2 - offset) < 268) ? 1 : 2;

            int judge2 = 0;
            judge2 = ((length - 2 - offset) < 157) ? 0 : ((length - 2 - offset) < 283) ? 1 : 2;

            int judge3 = 0;
            judge3 = ((length - 2 - offset) < 159) ? 0 : ((length - 2 - offset) < 286) ? 1 : 2;

            int judge4 = 0;
            judge4 = ((length - 2 - offset) < 179) ? 0 : ((length - 2 - offset) < 307) ? 1 : 2;

            results.Add(judge);
            results.Add(judge1);
            results.Add(judge2);
            results.Add(judge3);
            results.Add(judge4);
            return results;
        }


        /// <summary>
        /// Returns true. A Send after Close reaches a null socket, which SendCommon rethrows as
        /// MyException.
        /// </summary>
        public bool Close()
        {

            if (socket != null)
            {
                socket.Close();
                socket = null;
            }

            return true;

        }

    }
}
