using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;

namespace Syromex.UpgradeWrap.Helpers
{
    static class ClientSocket
    {
        public static int RequestService(string packagePath, string arguments, string portPath)
        {
            int processId = 0;
            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                string portText = File.ReadAllText(Path.Combine(portPath, "port"));
                int port = Int32.Parse(portText);
                IPEndPoint ip = new IPEndPoint(IPAddress.Loopback, port);

                EndPoint serverEP = ip;
                if (string.IsNullOrEmpty(arguments))
                {
                    arguments = "test";
                }
                string msg = packagePath + " \n " + arguments + " \n Admin \n " + Process.GetCurrentProcess().Id;
                byte[] data = System.Text.Encoding.UTF8.GetBytes(msg);
                socket.SendTo(data, serverEP);

                byte[] recvData = new byte[1024];
                int receivedLength = socket.ReceiveFrom(recvData, ref serverEP);
                var receiveMsg = System.Text.Encoding.ASCII.GetString(recvData, 0, receivedLength);
                System.Diagnostics.Trace.WriteLine("Server: " + receiveMsg, "ClientSocket.RequestService");

                //ret <ok>:1234 or <err> procId must be not 0
                if (receiveMsg.Contains("<ok>:"))
                {
                    var PidText = receiveMsg.Replace("<ok>:", "");
                    processId = Int32.Parse(PidText);
                }
            }
            return processId;
        }
    }
}
