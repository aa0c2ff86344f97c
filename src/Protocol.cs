/*
 * Base of a device protocol. It supplies the handshake and security-query commands, and parseData
 * fills the public state fields (handshake seen, security, version) from answers. Security stays
 * NONE until an answer states it.
 */
namespace KComm.Protocols
{
    public abstract class Protocol
    {
        public enum DATA_TYPE { READ_LINE, READ_BYTES }
        public enum SECURITY { NONE, ON, OFF }

        public DATA_TYPE data_type = DATA_TYPE.READ_LINE;
        public SECURITY securityReceived = SECURITY.NONE;
        public bool handShakeReceived = false;
        public int protocol_ver_mayor = 0;
        public int protocol_ver_minor = 0;

        public abstract string handshake();
        public abstract string security();
        public abstract void parseData(string data);
        public abstract void parseData(ref byte[] data);
    }
}
