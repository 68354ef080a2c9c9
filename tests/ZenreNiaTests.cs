// One test for each thing the library does for its caller, then the rules they rest on, against
// the fax device stand-in (stubs/FaxDevice.cs) on 127.0.0.1. The tests bind UDP 161 and 54926, so
// none runs in parallel with another.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Stubs;
using Xunit;
using ZenreNia;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// xUnit builds a new instance for each test, so the field initialisers and constructor run before
/// every test and Dispose runs after it. The fields save the static and environment state that a
/// test may change, and Dispose restores it.
/// </summary>
public class ZenreNiaTests : IDisposable
{
    private const string Device = "127.0.0.1";
    /// <summary>
    /// A second loopback address, used to send notices from a sender other than the device.
    /// </summary>
    private const string Stranger = "127.0.0.2";
    /// <summary>
    /// The OID that the SnmpServer tests SET. The stub keeps any OID, so only the value and
    /// community are checked.
    /// </summary>
    private const string FaxOid = "1.3.6.1.4.1.2435.2.3.9.2.101.2.12.3.0";
    private static readonly string[] Variables = { "BRCUTILITY_LANGCODE", "LANG", "LC_ALL" };

    /// <summary>
    /// Binds UDP 161 on Device and a free TCP port. Dispose frees both, so the next test can bind
    /// 161 again.
    /// </summary>
    private readonly FaxDevice device = new FaxDevice(Device, 0);
    /// <summary>
    /// Each NetWork, SnmpServer and UdpServer a test makes, so that Dispose closes it even when an
    /// assertion fails.
    /// </summary>
    private readonly List<IDisposable> opened = new List<IDisposable>();
    /// <summary>
    /// Filled from the library's event threads, so reads go through a lock.
    /// </summary>
    private readonly List<string> codes = new List<string>();
    private readonly List<byte[]> received = new List<byte[]>();
    /// <summary>
    /// Holds null for a variable that was unset; SetEnvironmentVariable with null removes it again
    /// in Dispose.
    /// </summary>
    private readonly Dictionary<string, string> variables = Variables.ToDictionary(v => v, Environment.GetEnvironmentVariable);
    private readonly string connectionErr = NetWork.connectionErr;
    private readonly CharRecode charCode = SnmpServer.CharCode;
    private readonly string userSetting = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PCFaxRx", "UserSetting.xml");
    /// <summary>
    /// Set only when SelectInUserSetting made the PCFaxRx folder, so Dispose never removes a folder
    /// that was there before.
    /// </summary>
    private bool createdFolder;

    public ZenreNiaTests()
    {
        // connectionErr is static and would carry over between tests; the constructor clears it
        // and Dispose puts the saved value back.
        NetWork.connectionErr = "";
    }

    public void Dispose()
    {
        // A NetWork is closed before it is disposed, the same order
        // CloseSignsOffOnceAndStopsTheListener uses.
        foreach (IDisposable item in opened)
        {
            NetWork net = item as NetWork;
            if (net != null)
                net.Close();
            item.Dispose();
        }
        // Disposed after the library objects, so anything they send while closing still has a
        // device to reach.
        device.Dispose();
        NetWork.connectionErr = connectionErr;
        SnmpServer.CharCode = charCode;
        // Static flag set by SendJobConnectsWithoutNoticeAndWrites; cleared so later tests wait
        // for a notice again.
        InSendNet.InSendJob = false;
        foreach (KeyValuePair<string, string> variable in variables)
            Environment.SetEnvironmentVariable(variable.Key, variable.Value);
        File.Delete(userSetting);
        // Directory.Delete without recursion removes only an empty folder, and the UserSetting
        // file is already gone here.
        if (createdFolder)
            Directory.Delete(Path.GetDirectoryName(userSetting));
    }

    private NetWork Open(string pcName, int faxPort, string model = "")
    {
        NetWork net = new NetWork(pcName);
        opened.Add(net);
        // Handlers are attached before Open, so an event raised as soon as the listener starts is
        // still recorded.
        net.Received += (sender, e) =>
        {
            // The count Read returns decides how many bytes of GetReadBuf are copied. The copy is
            // kept because the buffer can be reused on the next read.
            int count = net.Read();
            lock (received)
                received.Add(net.GetReadBuf().Take(count).ToArray());
        };
        net.ConnectErrHandler += (sender, e) =>
        {
            lock (codes)
                codes.Add(e.ErrorCode);
        };
        net.Set(Device, faxPort);
        // Fails the test at once when Open returns anything other than 0.
        Assert.Equal(0, net.Open(model));
        return net;
    }

    private NetWork Open(string pcName = "pc")
    {
        return Open(pcName, device.FaxPort);
    }

    private bool Got(string code)
    {
        lock (codes)
            return codes.Contains(code);
    }

    /// <summary>
    /// Polls every 100 ms until the deadline, then checks once more, so a condition that turns true
    /// at the last moment still counts. With 5 seconds that is about 50 checks.
    /// </summary>
    private static bool WaitFor(Func<bool> condition, double seconds)
    {
        for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(100))
        {
            if (condition())
                return true;
        }
        return condition();
    }

    /// <summary>The device notifies until the condition holds; the listener binds after Open returns.</summary>
    private bool NotifyUntil(Func<bool> condition)
    {
        // Each outer round sends one notice and allows 0.3 s for the condition, which covers a
        // listener that binds only after Open returns. A round takes about 0.4 s, so 10 s allows
        // some two dozen notices.
        return WaitFor(() =>
        {
            device.SendNotice();
            return WaitFor(condition, 0.3);
        }, 10);
    }

    private bool Connect()
    {
        // Counted before notifying, so only a connection made by these notices is counted and not
        // one from an earlier step.
        int before = device.Connections;
        return NotifyUntil(() => device.Connections > before);
    }

    /// <summary>This host's IPv4 address, as NetWork announces it.</summary>
    private static readonly string Host = Dns.GetHostAddresses(Environment.MachineName)
        .Last(a => a.AddressFamily == AddressFamily.InterNetwork).ToString();

    /// <summary>The device connects and sends a byte, which NetWork receives.</summary>
    private bool Receiving()
    {
        int count = received.Count;
        if (!Connect())
            return false;
        // One byte is enough: the test only needs the Received handler to add an entry.
        device.SendData(new byte[] { 1 });
        return WaitFor(() => received.Count > count, 5);
    }

    private static string Message(string pcName, int duration)
    {
        // Reads the private format string through reflection and fills in the PC name, this host's
        // address and the duration. The tests expect 360 for a sign-on and 0 for the sign-off.
        string format = (string)typeof(NetWork).GetField("msgstr", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        return string.Format(format, pcName, Host, duration);
    }

    private SnmpServer Snmp(string model)
    {
        SnmpServer snmp = new SnmpServer(model);
        opened.Add(snmp);
        snmp.StartSnmp(Device);
        return snmp;
    }

    private static void SendFrom(string address, string text)
    {
        using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
        {
            // Binding a chosen source address lets the listener see the notice as coming from
            // Device or from Stranger. Port 0 lets the system pick the source port.
            socket.Bind(new IPEndPoint(IPAddress.Parse(address), 0));
            socket.SendTo(Encoding.ASCII.GetBytes(text), new IPEndPoint(IPAddress.Parse(Device), 54926));
        }
    }

    private void SelectInUserSetting(string ip)
    {
        createdFolder = !Directory.Exists(Path.GetDirectoryName(userSetting));
        Directory.CreateDirectory(Path.GetDirectoryName(userSetting));
        // Marks ip as the selected device in the shared user settings the listener reads.
        File.WriteAllText(userSetting, "<UserSetting><Share><User><Device IsSelected=\"True\" Ip=\"" + ip + "\" /></User></Share></UserSetting>");
    }

    [Fact]
    public void SignOnSendsTheRegistrationToTheDevice()
    {
        Open("pc");

        // Exactly one SET, the sign-on with duration 360.
        Assert.Equal(new[] { Message("pc", 360) }, device.Messages);
    }

    [Fact]
    public void OpenFailsWithoutAddressOrAnsweringDevice()
    {
        NetWork net = new NetWork("pc");
        opened.Add(net);
        // Fails with no address set at all, then with an empty one.
        Assert.Equal(1, net.Open(""));
        net.Set("", device.FaxPort);
        Assert.Equal(1, net.Open(""));

        // A device that never answers also makes Open fail. Silent is cleared again so Dispose can
        // close against a responsive device.
        device.Silent = true;
        net.Set(Device, device.FaxPort);
        Assert.Equal(1, net.Open(""));
        device.Silent = false;
    }

    [Fact]
    public void MessageIsEncodedByTheDeviceLanguage()
    {
        string pcName = "\u65e5\u672c";
        Environment.SetEnvironmentVariable("BRCUTILITY_LANGCODE", "106");
        Open(pcName).Close();
        Environment.SetEnvironmentVariable("BRCUTILITY_LANGCODE", "1");
        Environment.SetEnvironmentVariable("LC_ALL", null);
        Environment.SetEnvironmentVariable("LANG", "ja_JP.UTF-8");
        Open(pcName);

        // values[0] is the first sign-on, values[1] the sign-off from its Close, and values[2] the
        // second sign-on. The first must be UTF-8 and the second code page 932.
        byte[][] values = device.Values;
        Assert.Equal(Encoding.UTF8.GetBytes(Message(pcName, 360)), values[0]);
        Assert.Equal(Encoding.GetEncoding(932).GetBytes(Message(pcName, 360)), values[2]);
    }

    [Fact]
    public void CommunityFollowsTheModelsCompany()
    {
        // Picks the registry path field that matches the system's bitness.
        string list = (string)typeof(SnmpServer).GetField(Environment.Is64BitOperatingSystem ? "COMPANYMODELLISTPATH64BIT" : "COMPANYMODELLISTPATH",
            BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        string oem = (string)typeof(SnmpServer).GetField("privateCommunityOEMName", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(new SnmpServer(""));
        string created = list;
        // Walks up to the highest missing key on the path. For A\B\C where only A exists, created
        // becomes A\B, and existed is false, so finally removes the whole tree from A\B. If the
        // full path exists, created stays the full path and existed is true.
        while (created.Contains('\\') && Registry.LocalMachine.OpenSubKey(created.Substring(0, created.LastIndexOf('\\'))) == null)
            created = created.Substring(0, created.LastIndexOf('\\'));
        bool existed = Registry.LocalMachine.OpenSubKey(created) != null;
        try
        {
            // Mono keeps registry key names in lower case.
            Registry.LocalMachine.CreateSubKey(list + @"\" + oem + @"\oem model 1").Close();
            Registry.LocalMachine.CreateSubKey(list + @"\other company\other model 1").Close();

            Snmp("oem model").Send(FaxOid, "a");
            Snmp("other model").Send(FaxOid, "b");
            Snmp("unknown model").Send(FaxOid, "c");

            // In order: the model listed under the OEM company gets "private", and the model of
            // another company and the unlisted one get "internal".
            Assert.Equal(new[] { "private", "internal", "internal" }, device.Communities);
            Assert.Equal(new[] { "a", "b", "c" }, device.Messages);
        }
        finally
        {
            Registry.LocalMachine.DeleteSubKeyTree(existed ? list + @"\" + oem : created, false);
            if (existed)
                Registry.LocalMachine.DeleteSubKeyTree(list + @"\other company", false);
        }
    }

    [Fact]
    public void LengthsFrom128AreWrittenInLongForm()
    {
        // The template has 53 bytes: the outer length reaches 128 from a 77-byte message, the
        // SetRequest from 92, the varbind list from 106, the varbind from 108 and the value from
        // 128. Two length bytes: the outer from 201, the varbind from 235, the value from 256.
        // One SnmpServer sends them all, each judged by its own length.
        string[] messages = new[] { 91, 108, 106, 128, 201, 235, 256 }.Select(n => new string('m', n)).ToArray();

        // Each Send must succeed, and the device must keep each value whole and in order.
        SnmpServer snmp = Snmp("");
        foreach (string message in messages)
            Assert.True(snmp.Send(FaxOid, message));

        Assert.Equal(messages, device.Messages);
    }

    [Fact]
    public void KeepAliveRepeatsTheSignOnAndReportsASilentDevice()
    {
        Open();

        // Within 15 s the sign-on is sent again, unchanged. A device that then stops answering
        // must be reported as 2031 within 20 s.
        Assert.True(WaitFor(() => device.Messages.Length == 2, 15));
        Assert.Equal(Message("pc", 360), device.Messages[1]);
        device.Silent = true;
        Assert.True(WaitFor(() => Got("2031"), 20));
        device.Silent = false;
    }

    [Fact]
    public void NoticeStartsReceivingTheFax()
    {
        NetWork net = Open();
        Assert.True(Connect());
        byte[] data = Encoding.ASCII.GetBytes("fax data");
        device.SendData(data);

        Assert.True(WaitFor(() => received.Count == 1, 5));
        Assert.Equal(data, received[0]);
        // A second Read after the handler still returns the same length and bytes.
        Assert.Equal(data.Length, net.Read());
        Assert.Equal(data, net.GetReadBuf().Take(data.Length));
    }

    [Fact]
    public void SendJobConnectsWithoutNoticeAndWrites()
    {
        // Set before Open: in send mode a connection must appear within 5 s with no notice sent.
        InSendNet.InSendJob = true;
        NetWork net = Open();
        Assert.True(WaitFor(() => device.Connections == 1, 5));
        byte[] data = Encoding.ASCII.GetBytes("fax to send");

        Assert.True(net.Write(data));
        Assert.True(WaitFor(() => device.Written.SequenceEqual(data), 5));
    }

    [Fact]
    public void ConnectionErrorsAreReportedByCode()
    {
        // Takes a free port and stops listening, so connecting to it is refused and must be
        // reported as 9999.
        TcpListener closed = new TcpListener(IPAddress.Parse(Device), 0);
        closed.Start();
        int closedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        Open("pc", closedPort);
        Assert.True(NotifyUntil(() => Got("9999")));

        // After the failure a notice connects again, and that connection receives.
        closed = new TcpListener(IPAddress.Parse(Device), closedPort);
        closed.Start();
        Assert.True(NotifyUntil(() => closed.Pending()));
        Socket connection = closed.AcceptSocket();
        Assert.True(WaitFor(() => Got("2031"), 7));
        Assert.False(Got("5000"));
        connection.Close();
        Assert.True(WaitFor(() => Got("5000"), 5));
        closed.Stop();
    }

    [Fact]
    public void ResetLetsTheNextNoticeConnectAgain()
    {
        NetWork net = Open();
        Assert.True(Receiving());
        // Once connected, a further notice must not open a second connection.
        device.SendNotice();
        Thread.Sleep(500);
        Assert.Equal(1, device.Connections);
        int count = received.Count;

        net.Reset();

        Assert.True(Connect());
        // After Reset a notice connects again, and the new connection has received nothing yet.
        Assert.Equal(count, received.Count);
    }

    [Fact]
    public void CloseSignsOffOnceAndStopsTheListener()
    {
        NetWork net = Open();
        // The listener thread, read from a private field, so the test can check that it ends.
        Thread listener = (Thread)typeof(NetWork).GetField("mMainJob", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(net);

        net.Close();
        // A second Close must send no second sign-off: the device keeps exactly the sign-on and
        // one sign-off with duration 0.
        net.Close();

        Assert.True(listener.Join(5000));
        net.Dispose();
        Assert.Equal(new[] { Message("pc", 360), Message("pc", 0) }, device.Messages);
    }

    [Fact]
    public void ListenerIgnoresStrangersAndGivesWayToASelectedDevice()
    {
        UdpServer udp = new UdpServer(Device);
        opened.Add(udp);
        List<string> signals = new List<string>();
        udp.TcpSignalStart += (sender, e) => { lock (signals) signals.Add(udp.remoteIp); };
        bool? result = null;
        Thread listener = new Thread(() => result = udp.Run()) { IsBackground = true };
        listener.Start();
        string notice = "FAX;HOST=" + Host + ";";
        // Keeps sending until the first signal arrives, since Run binds its socket on its own
        // thread.
        Assert.True(WaitFor(() => { SendFrom(Device, notice); return WaitFor(() => signals.Count > 0, 0.3); }, 10));
        int count = signals.Count;

        // A notice from Stranger and a malformed one must raise nothing; only the third notice
        // raises a signal. The extra 300 ms catches a late duplicate.
        SendFrom(Stranger, notice);
        SendFrom(Device, "FAX;");
        SendFrom(Device, notice);
        Assert.True(WaitFor(() => signals.Count == count + 1, 5));
        Thread.Sleep(300);
        Assert.Equal(count + 1, signals.Count);
        Assert.Equal(Device, udp.remoteIp);

        // Once Stranger is the selected device, its notice makes Run return false.
        SelectInUserSetting(Stranger);
        SendFrom(Stranger, notice);
        Assert.True(listener.Join(5000));
        Assert.False(result);
    }

    [Fact]
    public void ListenerOpensAgainAfterASelectedDevice()
    {
        NetWork net = Open();
        Assert.True(Receiving());
        SelectInUserSetting(Stranger);
        // Even after a selected device's notice, Reset must let the next notice connect.
        SendFrom(Stranger, "FAX;");
        net.Reset();

        Assert.True(Connect());
    }

    [Fact]
    public void OpenBindsTheGivenAddressOrThrows()
    {
        UdpServer udp = new UdpServer(Device);
        opened.Add(udp);
        Assert.True(udp.Open());
        Socket socket = (Socket)typeof(UdpServer).GetField("socket", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(udp);
        // The socket is bound to exactly the given address and the port UdpServer reports.
        Assert.Equal(new IPEndPoint(IPAddress.Parse(Device), udp.port), socket.LocalEndPoint);

        // An IPv4 socket cannot bind the IPv6 loopback address.
        UdpServer unbindable = new UdpServer("::1");
        opened.Add(unbindable);
        // Open throws the library's own exception type when the address cannot be bound.
        Assert.Throws<BRLog.MyException>(() => unbindable.Open());
    }
}
