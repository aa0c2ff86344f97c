using KComm.Connections;
using KComm.KMessage;
using KComm.Parameters;
using KComm.Protocols;
using KComm.Stubs;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// The line wait's helper and the localPort setting are shared by every connection
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KComm.Tests
{
    public class ConnectionUDPTests : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a port, and the device reports the one it got in Port.
        /// </summary>
        readonly Device device = new Device(0);
        readonly ConnectionUDP connection;

        public ConnectionUDPTests()
        {
            // Field initializers run before the constructor body, so the device already exists
            // here.
            connection = Connected(device.Port);
        }

        public void Dispose()
        {
            connection.Disconnect();
            device.Dispose();
        }

        static ConnectionUDP Created(int port)
        {
            ConnectionUDP created = new ConnectionUDP();
            created.protocol = new Protocol3000();
            created.addConnectionParams(new ConnectionParamsUDP { ipAddress = IPAddress.Loopback, port = port, ResponseBufferWaitInSeconds = 1 });
            created.AutoAssignLocalPort = true;
            created.IsForceLocalPort = true;
            return created;
        }

        static ConnectionUDP Connected(int port)
        {
            ConnectionUDP created = Created(port);
            created.Connect();
            return created;
        }

        static int FreePort()
        {
            // The probe socket closes when the using block ends. That leaves the port free with
            // nothing listening on it, though another socket could take it before the test binds
            // it.
            using (UdpClient probe = new UdpClient(0))
            {
                return ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            }
        }

        static byte[] Bytes(int count)
        {
            byte[] bytes = new byte[count];
            // Seeding with the count means the same count gives the same bytes on every run, so a
            // failure repeats.
            new Random(count).NextBytes(bytes);
            return bytes;
        }

        static string Text(byte[] bytes)
        {
            return Encoding.ASCII.GetString(bytes);
        }

        [Fact]
        public void AddConnectionParamsKeepsThemAndRefusesNull()
        {
            ConnectionParamsUDP param = new ConnectionParamsUDP { ipAddress = IPAddress.Loopback, port = 1234 };
            ConnectionUDP created = new ConnectionUDP();
            created.addConnectionParams(param);

            Assert.Same(param, created.getConnectionParams());
            Assert.Equal(new IPEndPoint(IPAddress.Loopback, 1234), created.iep);
            // Assert.Throws requires exactly Exception, not a subclass of it. The earlier asserts
            // expect the very same object back and iep built from its address and port.
            Assert.Throws<Exception>(() => created.addConnectionParams(null));
        }

        [Fact]
        public void ConnectBindsTheSavedForcedOrAssignedPort()
        {
            int saved = FreePort();
            ConnectionUDP fromSetting = Created(device.Port);
            fromSetting.IsForceLocalPort = false;
            // LocalPort is shared by every connection, so the finally block sets it back to 0 even
            // if an assert fails.
            fromSetting.LocalPort = saved;
            try
            {
                fromSetting.Connect();
                Assert.Equal(saved, fromSetting.getAssignedLocalPort());
                fromSetting.Disconnect();
            }
            finally
            {
                fromSetting.LocalPort = 0;
            }

            int forced = FreePort();
            ConnectionUDP created = Created(device.Port);
            // Created sets IsForceLocalPort, so Connect is expected to bind this value.
            created.ForcedLocalPortValue = forced;
            created.Connect();
            Assert.True(created.isConnected());
            Assert.Equal(forced, created.getAssignedLocalPort());
            created.Disconnect();
            Assert.False(created.isConnected());

            // A forced port in use: Connect falls back to a port the system assigns
            using (UdpClient busy = new UdpClient(new IPEndPoint(IPAddress.Any, forced)))
            {
                created.Connect();
                Assert.True(created.isConnected());
                Assert.NotEqual(forced, created.getAssignedLocalPort());
                // After the fallback, ForcedLocalPortValue is expected to hold the port actually
                // bound rather than the one that was asked for.
                Assert.Equal(created.ForcedLocalPortValue, created.getAssignedLocalPort());
                created.Disconnect();
            }
        }

        [Fact]
        public void PingFindsTheDeviceOrRaisesConnectionError()
        {
            bool connected = false;
            // The Connected event is expected to be raised by a ping that gets an answer.
            connection.Connected += () => connected = true;
            Assert.True(connection.ping());
            Assert.True(connected);

            int port = FreePort();
            // Connecting toward a port where nothing listens does not fail. Only the failed ping
            // is expected to raise ConnectionError and mark the connection disconnected.
            ConnectionUDP nobody = Connected(port);
            bool error = false;
            nobody.ConnectionError += () => error = true;
            Assert.False(nobody.ping());
            Assert.True(error);
            Assert.False(nobody.isConnected());

            // A device that comes up later is found by the next ping
            using (Device late = new Device(port))
            {
                // The late device binds the same port, so this ping reaches it even though the
                // connection was marked disconnected.
                Assert.True(nobody.ping());
            }
            nobody.Disconnect();
        }

        [Fact]
        public void IsSecureFollowsTheDevice()
        {
            Assert.False(connection.isSecure());
            Assert.Contains("SECUR 1 OK", connection.SendWaitResponse("#SECUR 1\r"));
            Assert.True(connection.isSecure());

            // Changed by another client: the next query asks the device again
            ConnectionUDP other = Connected(device.Port);
            other.SendWaitResponse("#SECUR 0\r");
            other.Disconnect();
            Assert.False(connection.isSecure());
        }

        [Fact]
        public void SendWaitResponseReturnsTheAnswerOrTimesOut()
        {
            Assert.Equal("~01@VIDEO 3 OK\r\n", connection.SendWaitResponse("#VIDEO 3\r"));

            ConnectionUDP nobody = Connected(FreePort());
            // With no answer at all, the connection is expected to return the text ERR.
            Assert.Equal("ERR", nobody.SendWaitResponse("#VIDEO?\r"));
            nobody.Disconnect();

            // Without IsDistrictReturn any OK ends the wait; with it only the awaited text or ERR does
            Stopwatch watch = Stopwatch.StartNew();
            Assert.Contains("OK", connection.SendWaitResponse("#VIDEO 4\r", "UNSEEN", 1));
            // The 900 ms bound sits below the one-second wait, so finishing sooner shows that the
            // OK ended the wait, not the timeout.
            Assert.True(watch.ElapsedMilliseconds < 900);
            connection.IsDistrictReturn = true;
            watch.Restart();
            Assert.Equal("~01@VIDEO 5 OK\r\n", connection.SendWaitResponse("#VIDEO 5\r", "UNSEEN", 1));
            // Here the full second runs out, yet the answer received in the meantime is still what
            // comes back.
            Assert.True(watch.ElapsedMilliseconds >= 900);
        }

        [Fact]
        public void SendWaitResponseBufferGathersTheAnswerUntilItHoldsCheckContain()
        {
            byte[] answer = connection.SendWaitResponseBuffer(Encoding.ASCII.GetBytes("#HELP\r"), "PROT-VER", 2);

            Assert.Equal("~01@HELP\r\n~01@SECUR\r\n~01@PROT-VER\r\n", Text(answer));
            // data_type is expected to be READ_LINE again once the buffer wait ends.
            Assert.Equal(Protocol.DATA_TYPE.READ_LINE, connection.protocol.data_type);
        }

        [Fact]
        public void SendFileWaitResponseUploadsTheFileWithProgress()
        {
            byte[] file = Bytes(1000);
            List<string> events = new List<string>();
            connection.FilePacketWasSend += (packet, total, error) => events.Add(error ?? packet + "/" + total);

            Assert.Contains("READY", connection.SendWaitResponse("#LOAD upload.bin,1000\r"));
            Assert.Equal("~01@LOAD upload.bin,1000 OK\r\n", connection.SendFileWaitResponse(file));
            Assert.Equal(file, File.ReadAllBytes("upload.bin"));
            // The last progress report is expected to say packet 23 of 23 for a 1000-byte file.
            Assert.Equal("23/23", events[events.Count - 1]);
            File.Delete("upload.bin");
        }

        [Fact]
        public void SendFileWaitResponseEndsOnTheDeviceErrorOrAnAnswerThatAcknowledgesNothing()
        {
            string error = null;
            connection.FilePacketWasSend += (packet, total, message) => error = message;

            connection.SendWaitResponse("#LOAD small.bin,10\r");
            Assert.Contains("ERR", connection.SendFileWaitResponse(Bytes(100)));
            Assert.StartsWith("ERR", error);
            Assert.False(File.Exists("small.bin"));

            // A device that answers each packet without its number: the packet is sent again until the retries run out
            using (UdpClient other = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                ConnectionUDP toOther = Connected(((IPEndPoint)other.Client.LocalEndPoint).Port);
                int packets = 0;
                Task.Run(() =>
                {
                    IPEndPoint from = null;
                    while (true)
                    {
                        other.Receive(ref from);
                        packets++;
                        // 13 is the byte length of "~01@LOAD OK\r\n". The answer names no packet,
                        // so GetSentPacketAcknowledgedId gives null for it.
                        other.Send(Encoding.ASCII.GetBytes("~01@LOAD OK\r\n"), 13, from);
                    }
                });
                Task<string> upload = Task.Run(() => toOther.SendFileWaitResponse(Bytes(100)));
                // Waiting at most five seconds keeps a hung upload from blocking the test run.
                Assert.True(upload.Wait(5000));
                Assert.Equal("Time Out", upload.Result);
                // Four datagrams means the first sending plus three repeats before "Time Out" is
                // returned.
                Assert.Equal(4, packets);
                toOther.Disconnect();
            }
        }

        [Fact]
        public void SendFileWaitResponseStopsWhenCancelled()
        {
            int lastPacket = 0;
            connection.FilePacketWasSend += (packet, total, error) =>
            {
                lastPacket = packet;
                // The flag becomes true while packet 2 is being reported. The upload is then
                // expected to end with the device's acknowledgment of packet 2 and send nothing
                // more.
                connection.cancelFileSend = packet == 2;
            };

            connection.SendWaitResponse("#LOAD cancelled.bin,1000\r");
            Assert.Equal("~01@LOAD 2 OK\r\n", connection.SendFileWaitResponse(Bytes(1000)));
            Assert.Equal(2, lastPacket);
            Assert.False(File.Exists("cancelled.bin"));
        }

        [Fact]
        public void SendEDIDFileWaitResponseUploadsTheBlock()
        {
            byte[] edid = Bytes(256);

            connection.SendWaitResponse("#LOAD edid.bin,256\r");
            Assert.Equal("~01@LOAD edid.bin,256 OK\r\n", connection.SendEDIDFileWaitResponse(edid));
            Assert.Equal(edid, File.ReadAllBytes("edid.bin"));
            File.Delete("edid.bin");
        }

        [Fact]
        public async Task ReadBytesReadsTheAnswerRaw()
        {
            Task<byte[]> read = Task.Run(() => connection.ReadBytes(10));
            // ReadBytes is started first and blocks. The delay gives it time to begin reading
            // before the command goes out.
            await Task.Delay(200);
            connection.Send("#PROT-VER?\r");

            // Only the first ten bytes of the answer "~01@PROT-VER 3000:2.0\r\n" are expected.
            Assert.Equal("~01@PROT-V", Text(await read));
        }

        [Fact]
        public void ReceivedHandsTheAnswerAndAccumulateBufferGathersIt()
        {
            List<string> received = new List<string>();
            AutoResetEvent arrived = new AutoResetEvent(false);
            connection.Received += data =>
            {
                received.Add(Text(data));
                arrived.Set();
            };
            // A builder set here is expected to collect every received answer, in the order it
            // arrived.
            connection.AccumulateBuffer = new StringBuilder();

            connection.Send("#A 1\r");
            // Each answer is awaited before the next command is sent, so the two arrive in a known
            // order.
            Assert.True(arrived.WaitOne(1000));
            connection.Send("#B 2\r");
            Assert.True(arrived.WaitOne(1000));

            Assert.Equal(new[] { "~01@A 1 OK\r\n", "~01@B 2 OK\r\n" }, received);
            Assert.Equal("~01@A 1 OK\r\n~01@B 2 OK\r\n", connection.AccumulateBuffer.ToString());

            // An answer in several datagrams is gathered once
            connection.AccumulateBuffer = new StringBuilder();
            connection.SendWaitResponseBuffer(Encoding.ASCII.GetBytes("#HELP\r"), "@B", 2);
            // Two answers came earlier. HELP now brings five datagrams: HELP, SECUR, PROT-VER and
            // the A and B stored above. That makes seven events in all.
            while (received.Count < 7)
            {
                Assert.True(arrived.WaitOne(1000));
            }
            Assert.Equal("~01@HELP\r\n~01@SECUR\r\n~01@PROT-VER\r\n~01@A\r\n~01@B\r\n", connection.AccumulateBuffer.ToString());
        }

        [Fact]
        public void SynchSendWaitForXLineWaitsForTheLines()
        {
            Assert.Equal("~01@HELP\r\n~01@SECUR\r\n~01@PROT-VER\r\n", SynchSendWaitForXLine.Send(connection, "#HELP\r", 3, 2));
            // The shared builder is expected to be null again once Send returns.
            Assert.Null(SynchSendWaitForXLine.kMsgReceiverSenderHelper.strbuilder);
        }
    }
}
