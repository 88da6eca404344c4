// Stand-in for the external communicator program tks-communicator.exe that the plug-in starts and
// commands over UDP. It listens on /R=, answers "ACK <H>" to /S= when it is up and on each PING,
// prints every command, ends on QUIT and sends each line typed on its console as "<line> <H>".
// It talks to localhost alone.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace tks_communicator
{
    internal class Program
    {
        private static UdpClient myUdp;
        private static int mySendPort;
        private static string myHost = "";

        private static void Main(string[] _args)
        {
            int _receivePort = 0;
            foreach (string _arg in _args)
            {
                if (_arg.StartsWith("/S=")) mySendPort = int.Parse(_arg.Substring(3));
                else if (_arg.StartsWith("/R=")) _receivePort = int.Parse(_arg.Substring(3));
                else if (_arg.StartsWith("/H=")) myHost = _arg.Substring(3);
                else Console.WriteLine(_arg.StartsWith("/P=") ? "/P=***" : _arg);
            }
            myUdp = new UdpClient(new IPEndPoint(IPAddress.Loopback, _receivePort));
            Thread _receiver = new Thread(receive);
            _receiver.IsBackground = true;
            _receiver.Start();
            send("ACK");

            string _line;
            while ((_line = Console.ReadLine()) != null)
            {
                if (_line != "") send(_line);
            }
        }

        private static void receive()
        {
            IPEndPoint _from = null;
            while (true)
            {
                string _cmd = Encoding.ASCII.GetString(myUdp.Receive(ref _from));
                Console.WriteLine("received: " + _cmd);
                if (_cmd == "PING") send("ACK");
                else if (_cmd == "QUIT") Environment.Exit(0);
            }
        }

        private static void send(string _cmd)
        {
            byte[] _bytes = Encoding.ASCII.GetBytes(_cmd + " " + myHost);
            myUdp.Send(_bytes, _bytes.Length, new IPEndPoint(IPAddress.Loopback, mySendPort));
        }
    }
}
