/*
 * Sends and receives a device protocol over UDP: Connect binds a local socket and starts an
 * asynchronous receive loop, and UDP_OnReceive passes each datagram to the protocol and stores the
 * reply bytes in shared buffers. The send-and-wait methods clear _answer, raise fillAnswer, send
 * to iep and then poll _answer until a matching reply arrives or a deadline passes.
 * addConnectionParams must run before any send, because it builds the destination endpoint, and
 * Connect must succeed first, because it creates the socket. File transfers split the data into
 * numbered packets with a four-byte header and two zero trailing bytes, and wait for each packet
 * to be acknowledged.
 */
using KComm.KMessage;
using KComm.Parameters;
using KComm.Protocols;
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace KComm.Connections
{
    /// <summary>
    /// The receive callback and the waiting senders exchange data only through fields of this
    /// instance, chiefly _answer, fillAnswer, receivedBuffer and rawdata, so only one send-and-wait
    /// call should run at a time.
    /// </summary>
    public class ConnectionUDP : Connection
    {
        /// <summary>
        /// Created anew by each Connect; every send method uses it directly.
        /// </summary>
        public UdpClient udpSock;
        /// <summary>
        /// Set by addConnectionParams; the send methods also read their response wait times from
        /// it, so it must be set before they are called.
        /// </summary>
        public ConnectionParamsUDP udpParams;
        public ConnectionUDP()
        {

        }
        private bool _isConnected = false;
        /// <summary>
        /// Reply bytes collected by UDP_OnReceive. Senders reset it to an empty array before
        /// sending, so a non-zero length means a reply has arrived since then.
        /// </summary>
        private byte[] _answer = new byte[0];
        /// <summary>
        /// In byte mode, the receive callback appends datagrams to _answer only while this is true;
        /// in both modes it also causes _answer to be copied into _buffer_data.
        /// </summary>
        bool fillAnswer = false;

        /// <summary>
        /// SendEDIDFileWaitResponse uses this as the payload per packet, while SendFileWaitResponse
        /// uses it as the whole packet size, so there it must exceed 6 for any payload to be sent.
        /// </summary>
        private int _packetSize = 50;

        /// <summary>
        /// When non-null, every datagram is appended as ASCII text, whatever the protocol mode.
        /// </summary>
        public StringBuilder AccumulateBuffer { get; set; }

        public int PacketSize { get { return _packetSize; } set { _packetSize = value; } }

        #region Advanced properties to set
        private int localPort = 0;
        /// <summary>
        /// The getter returns the port Connect last chose, but the setter writes only to the
        /// persisted settings, so a new value takes effect on the next Connect.
        /// </summary>
        public int LocalPort { get { return localPort; } set { KComm.Properties.Settings.Default.localPort = value; } }

        /// <summary>
        /// When true and the stored port is 0, Connect binds to port 0 and the operating system
        /// chooses the port.
        /// </summary>
        private bool autoAssignLocalPort = false;

        public bool AutoAssignLocalPort { get { return autoAssignLocalPort; } set { autoAssignLocalPort = value; } }

        private IPAddress localIPAddress = IPAddress.Any;
        public IPAddress LocalIPAddress { get { return localIPAddress; } set { localIPAddress = value; } }

        /// <summary>
        /// Applied as the ReuseAddress socket option before Bind, the only point where it has any
        /// effect.
        /// </summary>
        private bool allowReuseAddress = false;
        public bool AllowReuseAddress { get { return allowReuseAddress; } set { allowReuseAddress = value; } }

        /// <summary>
        /// When true, ForcedLocalPortValue replaces the port taken from settings.
        /// </summary>
        public bool IsForceLocalPort { get; set; }

        /// <summary>
        /// A value of zero or less asks the operating system for a free port, and Connect then
        /// writes back the port it actually got.
        /// </summary>
        public int ForcedLocalPortValue { get; set; }
        #endregion

        /// <summary>
        /// IPEndPoint to work with after Port and IPAddress are set 
        /// </summary>
        public IPEndPoint iep;
        public override ConnectionParams getConnectionParams()
        {
            return udpParams;
        }
        /// <summary>
        /// Any failure, including param not being a ConnectionParamsUDP, is rethrown as a generic
        /// exception and the original exception is discarded.
        /// </summary>
        public override void addConnectionParams(ConnectionParams param)
        {
            try
            {
                udpParams = (ConnectionParamsUDP)param;
                if (!isParametersValid(udpParams))
                {
                    throw new Exception("There are incorrect parameters");
                }
                // Every send in this class goes to this endpoint.
                iep = new IPEndPoint(udpParams.ipAddress, udpParams.port);
            }
            catch
            {
                throw new Exception("Problem was ocurred adding parameters");
            }
        }


        bool isParametersValid(ConnectionParamsUDP udpParams)
        {
            return true;
        }

        /// <summary>
        /// Errors here are printed and not thrown, so callers should check isConnected afterward.
        /// </summary>
        public override void Connect()
        {
            try
            {
                Random random = new Random();
                // A stored port of 0 with auto-assign off is replaced by a random port from 0 to
                // 64999. That port is saved, so later runs bind the same one; for example, a draw
                // of 41234 is bound now and persisted.
                localPort = KComm.Properties.Settings.Default.localPort;
                if (localPort == 0 && !autoAssignLocalPort)
                {
                    localPort = random.Next(65000);
                    KComm.Properties.Settings.Default.localPort = localPort;
                    KComm.Properties.Settings.Default.Save();
                }

                // Created without a local endpoint so that Bind below can use the endpoint chosen
                // here.
                udpSock = new UdpClient();
                if (allowReuseAddress)
                    udpSock.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);

                IPEndPoint localEndPoint = new IPEndPoint(localIPAddress, localPort);
                if (IsForceLocalPort)
                {
                    // A forced value of zero or less becomes 0, which lets the operating system
                    // choose.
                    localEndPoint.Port = ForcedLocalPortValue > 0 ? ForcedLocalPortValue : 0;
                }
                udpSock.Client.Bind(localEndPoint);
                // Starts the receive loop. The state object is not read by the callback, which
                // rearms itself with null.
                udpSock.BeginReceive(new AsyncCallback(UDP_OnReceive), udpSock);

                if (IsForceLocalPort && !(ForcedLocalPortValue > 0))
                {
                    // Reports the port the operating system assigned. For example, if port 52000
                    // is assigned, ForcedLocalPortValue becomes 52000, and a later Connect will
                    // request that port explicitly.
                    ForcedLocalPortValue = ((IPEndPoint)udpSock.Client.LocalEndPoint).Port;
                }
                _isConnected = true;
            }
            catch (Exception e)
            {
                // If a forced positive port fails to bind, the socket is closed, the forced value
                // is cleared and Connect runs again on an operating-system port. This recurses at
                // most once, because the second attempt has ForcedLocalPortValue 0.
                if (IsForceLocalPort && ForcedLocalPortValue > 0)
                {
                    if (udpSock != null) udpSock.Close();
                    ForcedLocalPortValue = 0;
                    Connect(); // Retry without forced port
                    return;
                }
                _isConnected = false;
                Console.WriteLine("UDP Error " + e.Message);
            }
        }

        /// <summary>
        /// Runs asynchronously for each datagram. It updates the shared buffers that the waiting
        /// senders poll, raises OnReceivedEvent and rearms BeginReceive, so reception continues
        /// until the socket is gone.
        /// </summary>
        void UDP_OnReceive(IAsyncResult result)
        {
            // Returns without rearming, which ends the receive loop.
            if (udpSock.Client == null)
                return;
            try
            {
                // While ReadBytes is not collecting, the raw buffer is emptied at each datagram,
                // so a later collection starts from new data.
                if (!receivedRawData)
                    if (rawdata.Length != 0)
                        rawdata = new byte[0];
                // EndReceive overwrites this with the sender's address, which is not used
                // afterward.
                IPEndPoint endpoint = new IPEndPoint(IPAddress.Any, localPort);

                // Since we are in the callback(receiver) this Endreceive retrieves the data
                byte[] data = udpSock.EndReceive(result, ref endpoint);
                ReceivedBytes = data;

                // READ_LINE is the text mode. Any other data type takes the byte path below, where
                // each datagram is appended to _answer while fillAnswer is set.
                if (protocol.data_type == Protocol.DATA_TYPE.READ_LINE)
                {
                    var mesg_content = Encoding.ASCII.GetString(data);
                    Debug.Print("returnData = " + mesg_content);
                    // Any text containing "ok" in any case sets _gotOK, which ping accepts as a
                    // reply.
                    _gotOK = !String.IsNullOrEmpty(mesg_content) && mesg_content.ToLower().Contains("ok");

                    // used by KMessage.SynchSendWaitForXLine
                    lock (KMessage.SynchSendWaitForXLine.kMsgReceiverSenderHelper)
                    {
                        // A waiter in SynchSendWaitForXLine installs strbuilder. The datagram is
                        // decoded with DataEncoding, appended, timestamped and signalled under the
                        // lock, so the waiter sees the text and the time together.
                        if (KMessage.SynchSendWaitForXLine.kMsgReceiverSenderHelper.strbuilder != null)
                        {
                            mesg_content = DataEncoding.GetString(data);
                            KMessage.SynchSendWaitForXLine.kMsgReceiverSenderHelper.strbuilder.Append(mesg_content);
                            KMessage.SynchSendWaitForXLine.kMsgReceiverSenderHelper.lastReceptionTime = DateTime.Now;
                            KMessage.SynchSendWaitForXLine.kMsgReceiverSenderHelper._mrEvnt.Set();
                        }
                    }

                    // Collects partial lines across datagrams. The text is ASCII-decoded, or
                    // DataEncoding-decoded when a SynchSendWaitForXLine waiter is active.
                    receivedBuffer += mesg_content;

                    // Raw bytes for ReadBytes are collected only here, so ReadBytes receives data
                    // only in READ_LINE mode.
                    if (receivedRawData)
                    {
                        int rawOffset = rawdata.Length;
                        Array.Resize(ref rawdata, rawOffset + data.Length);
                        Array.Copy(data, 0, rawdata, rawOffset, data.Length);
                    }

                    // Once a carriage return is present, the whole accumulated text is parsed,
                    // written over the start of _answer and cleared. For example, "AB" followed by
                    // "C\r" produces one 4-character reply. In text mode, therefore, senders see
                    // no reply until a line ends.
                    if (receivedBuffer.Contains("\r"))
                    {
                        ParseData(receivedBuffer);
                        Array.Resize<byte>(ref _answer, receivedBuffer.Length);
                        byte[] by_answer = Utils.StrToByteArray(receivedBuffer);
                        Array.Copy(by_answer, _answer, by_answer.Length);
                        receivedBuffer = "";
                    }
                }
                else
                {
                    // The protocol receives data by reference and may replace it, so the bytes
                    // appended below are the bytes as they stand after parsing.
                    ParseData(ref data);
                    if (fillAnswer)
                    {
                        // Appending rather than replacing lets a reply split over several
                        // datagrams build up in _answer.
                        int idx = _answer.Length;
                        Array.Resize<byte>(ref _answer, idx + data.Length);
                        Array.Copy(data, 0, _answer, idx, data.Length);
                    }
                }

                if (fillAnswer) _buffer_data = _answer;
                // Logs the whole accumulated reply at every datagram, not just the new bytes.
                Utils.writeToLogFile(Encoding.ASCII.GetString(_answer));

                if (AccumulateBuffer != null)
                {
                    AccumulateBuffer.Append(Encoding.ASCII.GetString(data));
                }
                // Raised after the buffers are updated, so handlers see the current data.
                OnReceivedEvent();

                // Let´s wait for the next call
                udpSock.BeginReceive(new AsyncCallback(UDP_OnReceive), null);
            }
            catch (Exception ex)
            {
                // After an error, ConnectionError is raised and reception is rearmed, so one bad
                // datagram does not stop reception; if rearming also fails, the loop ends
                // silently.
                if (ConnectionError != null) ConnectionError();
                Console.WriteLine("UDP Error " + ex.Message);
                try
                {
                    // In case it failed we need to be able to receive again
                    if (udpSock != null && udpSock.Client != null)
                        udpSock.BeginReceive(new AsyncCallback(UDP_OnReceive), null);
                }
                catch { }
            }
        }

        /// <summary>
        /// Raised when ping fails and when the receive callback catches an error.
        /// </summary>
        public event KComm.Connections.Connection.ConnectionErrorHandler ConnectionError;
        /// <summary>
        /// Raised when ping receives a handshake or an OK.
        /// </summary>
        public event KComm.Connections.Connection.ConnectedHandler Connected;
        /// <summary>
        /// The flag is cleared before Close, and any exception, such as a null socket when Connect
        /// never ran, is swallowed.
        /// </summary>
        public override void Disconnect()
        {
            try
            {
                _isConnected = false;
                udpSock.Close();    // Let's stop receiving !!!!
            }
            catch
            {

            }
        }

        public override bool isConnected()
        {
            return _isConnected;
        }

        /// <summary>
        /// Changes only the flag; the socket is left as it is.
        /// </summary>
        public override void SetIsConnected(bool isConnected)
        {
            _isConnected = isConnected;
        }
        /// <summary>
        /// Characters outside ASCII are sent as '?'. Send failures are swallowed.
        /// </summary>
        public override void Send(string data)
        {
            try
            {
                Console.WriteLine("UDPSend:" + data);
                Byte[] sendBytes = Encoding.ASCII.GetBytes(data);
                udpSock.Send(sendBytes, sendBytes.Length, iep);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Waits 5 seconds with no content check.
        /// </summary>
        public override byte[] SendWaitResponseBuffer(string data)
        {
            return SendWaitResponseBuffer(Encoding.ASCII.GetBytes(data), 5);
        }

        public override byte[] SendWaitResponseBuffer(byte[] bytesData, int waitforseconds = 5)
        {
            return SendWaitResponseBuffer(bytesData, null, waitforseconds);
        }

        /// <summary>
        /// Switches the protocol to byte mode so the callback appends every datagram to _answer. It
        /// then busy-polls IsValidResponse with no sleep until the deadline. The mode is set back
        /// to READ_LINE afterward, whatever it was before the call.
        /// </summary>
        public override byte[] SendWaitResponseBuffer(byte[] bytesData, string checkContain, int waitforseconds = 5)
        {
            try
            {
                fillAnswer = true;
                _answer = new byte[0];
                protocol.data_type = Protocol.DATA_TYPE.READ_BYTES;
                udpSock.Send(bytesData, bytesData.Length, iep);

                // Wait for Answer
                DateTime maxWait = DateTime.Now.AddSeconds(waitforseconds);

                //Finish if I receive something compatible or if maxWait finished
                while (maxWait > DateTime.Now)
                {
                    if (IsValidResponse(checkContain, _answer))
                    {
                        break;
                    }
                }

                // On timeout the empty array is still returned, so callers must check its length.
                if (_answer.Length == 0)
                    Console.WriteLine("UDP Response Time Out");

                protocol.data_type = Protocol.DATA_TYPE.READ_LINE;//Back to default
                fillAnswer = false;
                return _answer;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
            fillAnswer = false;
            return _answer;
        }

        /// <summary>
        /// Sends the EDID block and wait till we Receive validation or Throws and exception of TimeOut
        /// </summary>
        /// <param name="data">The EDID block after opening a file</param>
        /// <returns> The string answer or Timed Out after an specific amount of time</returns>
        public override string SendEDIDFileWaitResponse(byte[] data)
        {
            try
            {
                // Each packet carries two bytes of packet number, two bytes of length, the payload
                // and two zero CRC bytes. For example, with _packetSize 50 and 120 bytes of data,
                // packets 1 to 3 carry 50, 50 and 20 bytes.
                int packetsize = _packetSize + 6;
                int index = 0;
                int len = data.Length;
                // The buffer is reused for every packet; only the first datalen + 6 bytes are
                // sent, so leftover bytes from a longer earlier packet are not transmitted.
                byte[] packet = new byte[packetsize];
                DateTime maxWait = DateTime.Now.AddSeconds(udpParams.ResponseWaitInSeconds);
                int packetnumber = 0;
                fillAnswer = true;

                while (index < len)
                {
                    _answer = new byte[0];
                    maxWait = DateTime.Now.AddSeconds(udpParams.ResponseWaitInSeconds);
                    packetnumber++;

                    int datalen = Math.Min(_packetSize, len - index);

                    // Packet numbers start at 1 and are written high byte first.
                    packet[0] = (byte)(packetnumber / 256);
                    packet[1] = (byte)(packetnumber % 256);
                    // On a little-endian host lengthBytes[0] is the low byte, so the length field
                    // is written high byte first. For the 20-byte final packet above, the value is
                    // 22 and the field is 0x00 0x16.
                    byte[] lengthBytes = BitConverter.GetBytes(datalen + 2);
                    packet[2] = lengthBytes[1];
                    packet[3] = lengthBytes[0];

                    Array.Copy(data, index, packet, 4, datalen);

                    packet[4 + datalen] = 0;//crc high
                    packet[5 + datalen] = 0;//crc low

                    //We send Packet
                    int bytessend = udpSock.Send(packet, datalen + 6, iep);
                    // Advances by the payload bytes actually sent, that is, the bytes sent minus
                    // the six framing bytes.
                    index += (bytessend - 6);

                    //Wait to respond Erorr or Not (Timed Out)
                    while (_answer.Length == 0 && maxWait > DateTime.Now)
                    {
                        Thread.Sleep(100);
                    }
                    if (_answer.Length == 0)
                    {
                        Console.WriteLine("UDP Response Time Out");
                        return "Time Out";
                    }
                    else
                    {
                        //Chekcing Errors
                        string returnCode = Encoding.ASCII.GetString(_answer).ToUpper();

                        if (returnCode.Contains("ERR"))
                        {
                            Console.WriteLine("UDP Response Time Out");
                            return returnCode;
                        }
                    }
                }

                //We should not return until we are able to know how was all this
                maxWait = DateTime.Now.AddSeconds(udpParams.ResponseWaitInSeconds);
                while (_answer.Length == 0 && maxWait > DateTime.Now)
                {
                    Thread.Sleep(100);
                }
                fillAnswer = false;
                if (_answer.Length == 0)
                {
                    Console.WriteLine("UDP Response Time Out");
                    return "Time Out";
                }
                else
                {
                    return Encoding.ASCII.GetString(_answer);
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
            fillAnswer = false;
            // Reached when an exception occurs, for example when udpParams is null.
            return string.Empty;
        }

        /// <summary>
        /// Sends data in numbered packets and waits for each to be acknowledged, resending or
        /// moving back in the data according to the acknowledged packet id. Progress and errors are
        /// reported through callFilePacketWasSend.
        /// </summary>
        public override string SendFileWaitResponse(byte[] data)
        {
            try
            {
                int packetnumber = 0;
                int datapointer = 0;
                int len = data.Length;
                int datalen = 0;
                DateTime maxWait;

                // Packet numbers are sent modulo 65536, so they fit the two-byte header field.
                int roundpacket = (int)Math.Pow(2, 16);

                while (datapointer < len)
                {
                    int bytessend = 0;

                    // Cancellation is checked only between packets; after a break, the final LOAD
                    // wait below still runs.
                    if (cancelFileSend)
                    {
                        break;
                    }

                    fillAnswer = true;
                    _answer = new byte[0];
                    packetnumber = (packetnumber + 1);

                    // Payload per packet is _packetSize - 6. With the default 50, each packet is
                    // 50 bytes carrying 44 data bytes.
                    datalen = Math.Min(_packetSize - 6, len - datapointer);

                    byte[] packet = new byte[datalen + 6];

                    packet[0] = (byte)(((packetnumber % roundpacket) / 256));
                    packet[1] = (byte)(((packetnumber % roundpacket) % 256));
                    byte[] lengthBytes = BitConverter.GetBytes(datalen + 2);
                    packet[2] = lengthBytes[1];
                    packet[3] = lengthBytes[0];

                    Array.Copy(data, datapointer, packet, 4, datalen);

                    packet[4 + datalen] = 0;//crc high
                    packet[5 + datalen] = 0;//crc low

                    // With the default of 3, a packet that keeps timing out is sent up to four
                    // times: the first send, then one resend per remaining retry.
                    int retries = ForceRetryNum > 0 ? ForceRetryNum : 3;
                    while (true)
                    {

                        Utils.writeToLogFile("Sending Packet : " + packetnumber);

                        bytessend = udpSock.Send(packet, datalen + 6, iep);

                        // Polls every 3 ms. "ERR" anywhere aborts the whole transfer and returns
                        // the full reply. " OK", with its leading space, ends the wait early; any
                        // other reply waits out the timeout and is then treated as an
                        // acknowledgment below.
                        int ackTimeOut = ForceAcknowledgmentTimeOutInSec > 0 ? ForceAcknowledgmentTimeOutInSec : 3;
                        maxWait = DateTime.Now.AddSeconds(ackTimeOut);
                        while (maxWait > DateTime.Now)
                        {
                            Thread.Sleep(3);

                            if (_answer.Length != 0)
                            {
                                string returnCode = Encoding.ASCII.GetString(_answer);

                                if (returnCode.Contains("ERR"))
                                {
                                    string error = returnCode.Substring(returnCode.IndexOf("ERR"));

                                    Utils.writeToLogFile("ERROR : " + error);

                                    Console.WriteLine(error);
                                    callFilePacketWasSend(0, 0, error);
                                    return returnCode;
                                }
                                else if (returnCode.Contains(" OK"))
                                {
                                    break;
                                }
                            }
                        }

                        if (_answer.Length == 0)
                        {
                            Utils.writeToLogFile("Time out - Protocol Version " + protocol.protocol_ver_mayor + "." + protocol.protocol_ver_minor);

                            // Only protocol major version 2 or above, or a forced retry count,
                            // allows resending; older protocols stop at the first timeout.
                            if (protocol.protocol_ver_mayor >= 2 || ForceRetryNum > 0)
                            {
                                Utils.writeToLogFile("UDP Response Time Out (Retry)- Try Again : " + packetnumber);

                                if (retries == 0)
                                {
                                    Utils.writeToLogFile("UDP Response Time Out - STOP SENDING");
                                    callFilePacketWasSend(0, 0, "UDP Response Time Out");

                                    return "Time Out";
                                }
                                retries--;
                            }
                            else
                            {
                                Utils.writeToLogFile("UDP Response Time Out (NO Retry)- STOP SENDING");
                                callFilePacketWasSend(0, 0, "UDP Response Time Out");

                                return "Time Out";
                            }
                        }
                        else
                        {
                            Utils.writeToLogFile("Response:" + Encoding.ASCII.GetString(_answer));
                            int? receivedpacket = null;

                            if (protocol is Protocol3000)
                            {
                                // When the device acknowledges a different packet than the one
                                // just sent, the transfer moves back. An older id sets
                                // packetnumber to that id within the current 65536 block; for
                                // example, sending 70000 (4464 on the wire) with 4460 acknowledged
                                // gives 65536 + 4460 = 69996. A higher id steps back by one
                                // packet.
                                receivedpacket = (protocol as Protocol3000).GetSentPacketAcknowledgedId(_answer);
                                int actualpacket = packetnumber % roundpacket;

                                if (receivedpacket.HasValue && receivedpacket.Value != actualpacket) // We couldn´t processed packets, we need to RollBack
                                {
                                    if (receivedpacket.Value < actualpacket) // Should go back but less than packetnumber
                                    {
                                        packetnumber = (((packetnumber / roundpacket) * roundpacket) + receivedpacket.Value); // Pointer to the desired packet, using roundpacket we will avoid problems with the 16 digits.
                                    }
                                    else
                                        packetnumber--;// Go back one packet

                                }
                            }

                            // For Protocol3000, a reply with no parsable packet id is accepted
                            // only if it contains the total length as decimal text, or if the
                            // packet number is a multiple of 65536. Any other reply uses up a
                            // retry and resends the same packet.
                            if (!receivedpacket.HasValue && packetnumber % roundpacket != 0 &&
                                protocol is Protocol3000 && !(protocol as Protocol3000).BytesToString(_answer).Contains(len.ToString()))
                            {
                                if (retries == 0)
                                {
                                    callFilePacketWasSend(0, 0, "UDP Response Time Out");
                                    return "Time Out";
                                }
                                retries--;
                                _answer = new byte[0];
                                continue;
                            }

                            // The data position is recomputed from the packet number rather than
                            // incremented. For example, with 44-byte payloads, an acknowledgment
                            // of packet 3 gives position 132, so the next packet, numbered 4,
                            // starts at byte 132.
                            datapointer = (_packetSize - 6) * packetnumber;// We go to the desired pointer to go on sending
                            // The total is the number of packets rounded up; for example, 120
                            // bytes with 44-byte payloads gives 3.
                            callFilePacketWasSend(packetnumber, (int)Math.Ceiling((double)len / (_packetSize - 6)), null);
                            break; //We move on to the next packet
                        }
                    }
                }

                // Waits up to 3 seconds for "LOAD" to appear after index 0 and before the last
                // "OK". Because _answer still holds the last acknowledgment and fillAnswer stays
                // true, later datagrams keep being appended. Whatever has arrived is returned
                // either way.
                maxWait = DateTime.Now.AddSeconds(3);
                while (maxWait > DateTime.Now)
                {
                    Thread.Sleep(3);
                    string loadAnswer = Encoding.ASCII.GetString(_answer);
                    if (loadAnswer.IndexOf("LOAD") > 0 && loadAnswer.IndexOf("LOAD") < loadAnswer.LastIndexOf("OK"))
                    {
                        break;
                    }
                }

                fillAnswer = false;
                return Encoding.ASCII.GetString(_answer);
            }
            catch (Exception ex)
            {
                Console.WriteLine("ERR:" + ex.ToString());
            }
            fillAnswer = false;
            return string.Empty;
        }

        public override string SendWaitResponse(string data)
        {
            // Uses "OK" as the expected text and the configured buffer wait.
            return SendWaitResponse(data, udpParams.ResponseBufferWaitInSeconds);
        }

        public override string SendWaitResponse(byte[] data)
        {
            return SendWaitResponse(data, "OK", udpParams.ResponseBufferWaitInSeconds);
        }


        public override string SendWaitResponse(string data, long waitForResponseSeconds)
        {
            return SendWaitResponse(data, "OK", waitForResponseSeconds);
        }

        public override string SendWaitResponse(string data, string responseString)
        {
            return SendWaitResponse(data, responseString, udpParams.ResponseBufferWaitInSeconds);
        }

        /// <summary>
        /// Busy-polls without sleeping. When IsDistrictReturn is set, only responseString or "ERR"
        /// ends the wait early; otherwise "READY" and "OK\r" do too. A reply that never matches
        /// still waits out the full time and is then returned.
        /// </summary>
        public override string SendWaitResponse(string data, string responseString, long waitForResponseSeconds)
        {
            string sendWaitResponse;
            try
            {
                _answer = new byte[0];
                fillAnswer = true;
                byte[] sendBytes = Encoding.ASCII.GetBytes(data);
                udpSock.Send(sendBytes, sendBytes.Length, iep);
                // Wait for Answer
                DateTime maxWait = DateTime.Now.AddSeconds(waitForResponseSeconds);

                string returnedData = string.Empty;
                while (maxWait > DateTime.Now)
                {
                    if (_answer.Length != 0)
                    {
                        returnedData = Encoding.ASCII.GetString(_answer);

                        if (IsDistrictReturn)
                        {

                            if (returnedData.Contains(responseString) || returnedData.Contains("ERR"))
                            {
                                break;
                            }

                        }
                        else

                            if (returnedData.Contains(responseString) || returnedData.Contains("READY")
                                || returnedData.Contains("ERR") || returnedData.Contains("OK\r"))
                        {
                            break;
                        }
                    }
                }


                if (_answer.Length == 0)
                {
                    Console.WriteLine("UDP Response Time Out");
                    // "ERR" is returned only when nothing at all arrived.
                    sendWaitResponse = "ERR";
                }
                else
                {
                    fillAnswer = false;
                    // Without IsDistrictReturn, _answer is decoded again, so datagrams that
                    // arrived after the match are included.
                    sendWaitResponse = IsDistrictReturn ? returnedData : Encoding.ASCII.GetString(_answer);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                fillAnswer = false;
                sendWaitResponse = string.Empty;
            }



            return sendWaitResponse;
        }

        /// <summary>
        /// Same matching as the string form without IsDistrictReturn, but a timeout returns "ERROR
        /// Time out".
        /// </summary>
        public override string SendWaitResponse(byte[] bytesData, string responseString, long waitForResponseSeconds)
        {
            try
            {
                _answer = new byte[0];
                fillAnswer = true;

                udpSock.Send(bytesData, bytesData.Length, iep);

                // Wait for Answer
                DateTime maxWait = DateTime.Now.AddSeconds(waitForResponseSeconds);
                while (maxWait > DateTime.Now)
                {
                    if (_answer.Length != 0)
                    {
                        string returnedData = Encoding.ASCII.GetString(_answer);

                        if (returnedData.Contains(responseString) || returnedData.Contains("READY")
                            || returnedData.Contains("ERR") || returnedData.Contains("OK\r"))
                        {
                            break;
                        }
                    }
                }

                if (_answer.Length == 0)
                {
                    Console.WriteLine("UDP Response Time Out");
                    return "ERROR Time out";
                }
                else
                {
                    fillAnswer = false;
                    return Encoding.ASCII.GetString(_answer);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
            fillAnswer = false;
            return string.Empty;
        }


        /// <summary>
        /// Send failures are swallowed.
        /// </summary>
        public override void Send(byte[] data)
        {
            Debug.Print("Send " + Encoding.ASCII.GetString(data));
            try
            {
                udpSock.Send(data, data.Length, iep);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Turns on raw collection and busy-waits up to 2 seconds for at least len bytes. On
        /// timeout it returns an array of len zero bytes.
        /// </summary>
        public override byte[] ReadBytes(int len)
        {
            byte[] retvalue = new byte[len];
            DateTime maxTime = DateTime.Now.AddSeconds(2);
            receivedRawData = true;

            while (maxTime > DateTime.Now)
            {
                if (rawdata != null)
                {
                    if (rawdata.Length >= len)
                    {
                        Utils.copyBinData(rawdata, ref retvalue);
                        Console.WriteLine("FOUND DATA");
                        break;
                    }
                }
            }
            Console.WriteLine("END W");
            receivedRawData = false;
            return retvalue;
        }

        public override byte[] ReadBytesASCII(int len)
        {
            return ReadBytes(len);
        }

        public override void ParseData(string data)
        {
            protocol.parseData(data);
        }

        /// <summary>
        /// By reference, so the protocol may replace the array the callback goes on to use.
        /// </summary>
        public override void ParseData(ref byte[] data)
        {
            protocol.parseData(ref data);
        }

        /// <summary>
        /// Text received so far that does not yet contain a carriage return.
        /// </summary>
        string receivedBuffer = "";
        /// <summary>
        /// Set only while ReadBytes is waiting; it makes the callback append raw bytes to rawdata.
        /// </summary>
        bool receivedRawData = false;
        byte[] rawdata = new byte[0];

        /// <summary>
        /// Passes if a handshake reply or any text containing "ok" arrives; the result also sets
        /// the connected flag and raises Connected or ConnectionError.
        /// </summary>
        public override bool ping()
        {
            bool retvalue = false;
            protocol.handShakeReceived = false;
            int trys;
            // We are going to wake up the Processor
            if (!AvoidSwitchToP2KInPing)
            {
                // A fixed four-byte sequence sent before the handshake unless
                // AvoidSwitchToP2KInPing is set.
                byte[] data = { (byte)'8', 0x80, 0x83, 0x81 };

                Send(data);
            }
            // Cleared after the first send, so an "ok" that arrived earlier does not count.
            _gotOK = false;
            Send(protocol.handshake());

            //Let's wayt for the answer to arrive
            trys = 5;
            // Each of up to five checks is followed by a 500 ms sleep, so the last check happens
            // at about 2 seconds and a failure returns after about 2.5 seconds.
            while (trys > 0)
            {
                Console.WriteLine("Ping :" + trys);

                trys--;
                if (protocol.handShakeReceived || _gotOK)
                {
                    retvalue = true;
                    break;
                }
                Thread.Sleep(500);
            }
            if (retvalue)
            {
                Console.WriteLine("Handcheck Received");
                _isConnected = true;
                if (Connected != null) Connected();
            }
            else
            {
                Console.WriteLine("Handcheck NOT Received TIME OUT");
                _isConnected = false;
                if (ConnectionError != null) ConnectionError();
            }

            return retvalue;
        }

        /// <summary>
        /// Resets the security state, sends the protocol's security request and polls up to five
        /// times at 500 ms intervals. It returns true only for ON, so a timeout, which leaves NONE,
        /// gives false.
        /// </summary>
        public override bool isSecure()
        {
            bool retvalue = false;
            protocol.securityReceived = Protocol.SECURITY.NONE;

            // Send for secure process
            Send(protocol.security());

            //Let's wayt for the answer to arrive
            int trys = 5;
            while (trys > 0)
            {
                trys--;
                if (protocol.securityReceived != Protocol.SECURITY.NONE)
                {
                    break;
                }
                Thread.Sleep(500);
            }
            retvalue = (protocol.securityReceived == Protocol.SECURITY.ON);
            return retvalue;
        }

        /// <summary>
        /// Returns -1 when the socket is missing or unbound, because the exception is swallowed.
        /// </summary>
        public int getAssignedLocalPort()
        {
            int retvalue = -1;

            try
            {
                retvalue = ((IPEndPoint)udpSock.Client.LocalEndPoint).Port;
            }
            catch { }

            return retvalue;
        }

        /// <summary>
        /// Does nothing here; the send methods reset _answer, and the receive callback resets
        /// receivedBuffer and rawdata.
        /// </summary>
        public override void cleanBuffer()
        {
        }
    }
}
