/*
 * Abstract base of a connection to a device. Subclasses supply the transport: connecting, sending,
 * waiting for answers, uploading files and pinging. This class holds the state they share: the
 * protocol parser, the received bytes, the text encoding and the tuning settings. It also raises
 * the Received and FilePacketWasSend events on their behalf. IsValidResponse is the common test of
 * whether an answer counts as acceptable.
 */
using KComm.Parameters;
using KComm.Protocols;
using System.Text;

namespace KComm.Connections
{
    public abstract class Connection
    {
        public delegate void ConnectionErrorHandler();
        public delegate void ConnectedHandler();
        public delegate void ReceivedHandler(byte[] data);
        public delegate void FilePacketWasSendHandler(int packet, int total, string error);

        public event ReceivedHandler Received;
        public event FilePacketWasSendHandler FilePacketWasSend;

        public Protocol protocol;
        /// <summary>
        /// Public so that outside code, such as a FilePacketWasSend handler, can set it while an
        /// upload is running.
        /// </summary>
        public bool cancelFileSend = false;

        protected bool _gotOK = false;
        protected byte[] _buffer_data = new byte[0];

        public byte[] ReceivedBytes { get; set; }
        /// <summary>
        /// IsValidResponse decodes answers with this encoding, which is ASCII unless it is changed.
        /// </summary>
        public Encoding DataEncoding { get; set; } = Encoding.ASCII;
        public int ForceRetryNum { get; set; }
        public int ForceAcknowledgmentTimeOutInSec { get; set; }
        /// <summary>
        /// When true, a wait for a given text is expected to end only on that text or ERR, not on
        /// any answer holding OK.
        /// </summary>
        public bool IsDistrictReturn { get; set; }
        public bool AvoidSwitchToP2KInPing { get; set; }

        public abstract ConnectionParams getConnectionParams();
        public abstract void addConnectionParams(ConnectionParams param);
        public abstract void Connect();
        public abstract void Disconnect();
        public abstract bool isConnected();
        public abstract void SetIsConnected(bool isConnected);
        public abstract void Send(string data);
        public abstract void Send(byte[] data);
        public abstract byte[] SendWaitResponseBuffer(string data);
        public abstract byte[] SendWaitResponseBuffer(byte[] bytesData, int waitforseconds = 5);
        public abstract byte[] SendWaitResponseBuffer(byte[] bytesData, string checkContain, int waitforseconds = 5);
        public abstract string SendEDIDFileWaitResponse(byte[] data);
        public abstract string SendFileWaitResponse(byte[] data);
        public abstract string SendWaitResponse(string data);
        public abstract string SendWaitResponse(byte[] data);
        public abstract string SendWaitResponse(string data, long waitForResponseSeconds);
        public abstract string SendWaitResponse(string data, string responseString);
        public abstract string SendWaitResponse(string data, string responseString, long waitForResponseSeconds);
        public abstract string SendWaitResponse(byte[] bytesData, string responseString, long waitForResponseSeconds);
        public abstract byte[] ReadBytes(int len);
        public abstract byte[] ReadBytesASCII(int len);
        public abstract void ParseData(string data);
        public abstract void ParseData(ref byte[] data);
        public abstract bool ping();
        public abstract bool isSecure();
        public abstract void cleanBuffer();

        protected void OnReceivedEvent()
        {
            // Handlers get whatever ReceivedBytes holds at this moment, so a subclass has to set
            // ReceivedBytes before calling this.
            if (Received != null) Received(ReceivedBytes);
        }

        protected void callFilePacketWasSend(int packet, int total, string error)
        {
            // Handlers get the packet number, the total and an error text. The example and the
            // tests treat a null error as success.
            if (FilePacketWasSend != null) FilePacketWasSend(packet, total, error);
        }

        protected bool IsValidResponse(string checkContain, byte[] answer)
        {
            // An empty answer is never valid, and a null answer throws. With checkContain null,
            // any non-empty answer is valid; otherwise the decoded text must contain checkContain.
            // Example: "~01@VIDEO 3 OK" is valid for "VIDEO" but not for "AUDIO".
            return answer.Length > 0 && (checkContain == null || DataEncoding.GetString(answer).Contains(checkContain));
        }
    }
}
