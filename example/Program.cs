// Does a caller's part once against the fax device stand-in (stubs/FaxDevice.cs) on 127.0.0.1:
// sign on, receive two pieces of fax data until the device closes, then Reset and Close.
// Arguments: [PC name] [model name]
using System;
using System.Linq;
using System.Text;
using System.Threading;
using Stubs;
using ZenreNia;

class Program
{
    static int Main(string[] args)
    {
        string pcName = args.Length > 0 ? args[0] : Environment.MachineName;
        string model = args.Length > 1 ? args[1] : "";
        using (FaxDevice device = new FaxDevice("127.0.0.1", 0))
        using (NetWork net = new NetWork(pcName))
        {
            AutoResetEvent received = new AutoResetEvent(false);
            ManualResetEvent closed = new ManualResetEvent(false);
            net.Received += (sender, e) =>
            {
                int count = net.Read();
                Console.WriteLine("Received: " + Encoding.ASCII.GetString(net.GetReadBuf(), 0, count));
                received.Set();
            };
            net.ConnectErrHandler += (sender, e) =>
            {
                Console.WriteLine("ConnectErrHandler: " + e.ErrorCode);
                if (e.ErrorCode == "5000")
                    closed.Set();
            };

            net.Set("127.0.0.1", device.FaxPort);
            int result = net.Open(model);
            Console.WriteLine("Open: " + result);
            if (result != 0)
                return 1;

            // The listener thread binds its port after Open returns: notify until it connects.
            for (int i = 0; i < 20 && device.Connections == 0; i++)
            {
                device.SendNotice();
                Thread.Sleep(500);
            }
            device.SendData(Encoding.ASCII.GetBytes("fax page 1"));
            received.WaitOne(10000);
            device.SendData(Encoding.ASCII.GetBytes("fax page 2"));
            received.WaitOne(10000);
            device.CloseConnection();
            closed.WaitOne(10000);

            net.Reset();
            net.Close();
            Console.WriteLine("Sign-on kept by the device: " + device.Messages.First());
            Console.WriteLine("Sign-off kept by the device: " + device.Messages.Last());
        }
        return 0;
    }
}
