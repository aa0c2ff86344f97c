/*
 * Settings handed to a connection. The base class holds two answer-wait times of five seconds each
 * by default, and the UDP variant adds the device's address and port.
 */
using System.Net;

namespace KComm.Parameters
{
    public abstract class ConnectionParams
    {
        public int ResponseWaitInSeconds { get; set; } = 5;
        public int ResponseBufferWaitInSeconds { get; set; } = 5;
    }

    public class ConnectionParamsUDP : ConnectionParams
    {
        public IPAddress ipAddress;
        public int port;
    }
}
