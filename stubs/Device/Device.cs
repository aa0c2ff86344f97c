// Stand-in for a Protocol 3000 device, for the example and the tests: it is not the device.
// It answers on 127.0.0.1 the handshake, set and query commands, HELP and a file upload (#LOAD),
// computing every answer from what it receives.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace KComm.Stubs
{
    public class Device : IDisposable
    {
        readonly UdpClient udp;
        readonly Dictionary<string, string> values = new Dictionary<string, string> { { "SECUR", "0" }, { "PROT-VER", "3000:2.0" } };

        // The upload under way: null while there is none
        string loadName;
        int loadSize;
        int lastAccepted;
        MemoryStream loadData;
        volatile bool closed;

        public int Port { get; private set; }

        public Device(int port)
        {
            udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            Port = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
            new Thread(Run) { IsBackground = true }.Start();
        }

        void Run()
        {
            while (!closed)
            {
                try
                {
                    IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                    byte[] data = udp.Receive(ref sender);
                    if (loadName != null)
                    {
                        TakePacket(data, sender);
                    }
                    else
                    {
                        Command(Encoding.ASCII.GetString(data), sender);
                    }
                }
                catch (Exception e)
                {
                    if (!closed)
                    {
                        Console.WriteLine("Device: " + e.Message);
                    }
                }
            }
        }

        void Answer(string line, IPEndPoint to)
        {
            byte[] bytes = Encoding.ASCII.GetBytes("~01@" + line + "\r\n");
            udp.Send(bytes, bytes.Length, to);
        }

        void Command(string text, IPEndPoint sender)
        {
            if (!text.StartsWith("#"))
            {
                return;
            }
            string command = text.Substring(1).TrimEnd('\r', '\n');
            int space = command.IndexOf(' ');
            string name = space < 0 ? command : command.Substring(0, space);
            string value = space < 0 ? "" : command.Substring(space + 1);

            if (command == "")
            {
                Answer(" OK", sender);
            }
            else if (name == "HELP")
            {
                Answer("HELP", sender);
                foreach (string key in values.Keys)
                {
                    Answer(key, sender);
                }
            }
            else if (name.EndsWith("?"))
            {
                name = name.TrimEnd('?');
                Answer(values.ContainsKey(name) ? name + " " + values[name] : name + " ERR", sender);
            }
            else if (name == "LOAD")
            {
                string[] parts = value.Split(',');
                loadName = parts[0];
                loadSize = int.Parse(parts[1]);
                lastAccepted = 0;
                loadData = new MemoryStream();
                Answer(command + " READY", sender);
            }
            else
            {
                values[name] = value;
                Answer(command + " OK", sender);
            }
        }

        // Packet: 2-byte number, 2-byte length (data + 2), data, 2 CRC bytes, high byte first
        void TakePacket(byte[] packet, IPEndPoint sender)
        {
            int number = packet[0] * 256 + packet[1];
            int dataLength = packet[2] * 256 + packet[3] - 2;
            if (number == (lastAccepted + 1) % 65536)
            {
                if (loadData.Length + dataLength > loadSize)
                {
                    Answer("LOAD " + loadName + "," + loadSize + " ERR", sender);
                    loadName = null;
                    return;
                }
                loadData.Write(packet, 4, dataLength);
                lastAccepted = number;
            }
            if (loadData.Length == loadSize)
            {
                File.WriteAllBytes(loadName, loadData.ToArray());
                Answer("LOAD " + loadName + "," + loadSize + " OK", sender);
                loadName = null;
                return;
            }
            Answer("LOAD " + lastAccepted + " OK", sender);
        }

        public void Dispose()
        {
            closed = true;
            udp.Close();
        }

        public static void Main(string[] args)
        {
            Device device = new Device(args.Length > 0 ? int.Parse(args[0]) : 50000);
            Console.WriteLine("Device stand-in listening on 127.0.0.1:" + device.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
