/*
 * Command-line example that opens a Protocol 3000 connection over UDP to the address and port
 * given as the first two arguments. It prints the ping, security and protocol-version answers.
 * When a third argument names a file, it announces the file with #LOAD and uploads its bytes,
 * printing each progress report. It then disconnects.
 */
using KComm.Connections;
using KComm.Parameters;
using KComm.Protocols;
using System;
using System.IO;
using System.Net;

namespace KComm.Example
{
    // dotnet run --project example -- <address> <port> [file]
    public static class Program
    {
        public static void Main(string[] args)
        {
            ConnectionUDP connection = new ConnectionUDP();
            connection.protocol = new Protocol3000();
            connection.addConnectionParams(new ConnectionParamsUDP { ipAddress = IPAddress.Parse(args[0]), port = int.Parse(args[1]) });
            connection.Connect();

            Console.WriteLine("Ping: " + connection.ping());
            Console.WriteLine("Secure: " + connection.isSecure());
            Console.WriteLine("Protocol version: " + connection.SendWaitResponse("#PROT-VER?\r", "PROT-VER"));

            if (args.Length > 2)
            {
                byte[] file = File.ReadAllBytes(args[2]);
                // The handler prints the error text when there is one and the packet count
                // otherwise. It is attached before the upload starts, so it sees every progress
                // report.
                connection.FilePacketWasSend += (packet, total, error) => Console.WriteLine(error ?? "Sent packet " + packet + " of " + total);
                // The upload is announced with the file's bare name and its byte count before any
                // of its bytes are sent.
                Console.WriteLine("Announce: " + connection.SendWaitResponse("#LOAD " + Path.GetFileName(args[2]) + "," + file.Length + "\r"));
                Console.WriteLine("Upload: " + connection.SendFileWaitResponse(file));
            }
            connection.Disconnect();
        }
    }
}
