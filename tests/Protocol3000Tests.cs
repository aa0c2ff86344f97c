/*
 * Unit tests of Protocol3000 that need no connection. They pass answer text or bytes to parseData
 * and GetSentPacketAcknowledgedId and check the resulting fields.
 */
using KComm.Protocols;
using System.Text;
using Xunit;

namespace KComm.Tests
{
    public class Protocol3000Tests
    {
        [Fact]
        public void ParseDataReadsEachAnswerKind()
        {
            Protocol3000 protocol = new Protocol3000();

            protocol.parseData("~01@ OK\r\n");
            Assert.True(protocol.handShakeReceived);

            // One instance is reused, so each answer changes only the field it names. SECUR 0
            // after SECUR 1 then turns security OFF.
            protocol.parseData("~01@SECUR 1\r\n");
            Assert.Equal(Protocol.SECURITY.ON, protocol.securityReceived);
            byte[] bytes = Encoding.ASCII.GetBytes("~01@SECUR 0\r\n");
            protocol.parseData(ref bytes);
            Assert.Equal(Protocol.SECURITY.OFF, protocol.securityReceived);

            protocol.parseData("~01@PROT-VER 3000:2.1\r\n");
            Assert.Equal(2, protocol.protocol_ver_mayor);
            Assert.Equal(1, protocol.protocol_ver_minor);

            Protocol3000 other = new Protocol3000();
            // An ordinary set answer matches no pattern, so a fresh instance keeps its defaults.
            other.parseData("~01@VIDEO 1 OK\r\n");
            Assert.False(other.handShakeReceived);
            Assert.Equal(Protocol.SECURITY.NONE, other.securityReceived);
        }

        [Fact]
        public void GetSentPacketAcknowledgedIdReadsOnlyPacketAnswers()
        {
            Protocol3000 protocol = new Protocol3000();

            Assert.Equal(17, protocol.GetSentPacketAcknowledgedId(Encoding.ASCII.GetBytes("~01@LOAD 17 OK\r\n")));
            // An upload's final answer names the file rather than a packet, so it gives null.
            Assert.Null(protocol.GetSentPacketAcknowledgedId(Encoding.ASCII.GetBytes("~01@LOAD file.bin,1000 OK\r\n")));
        }
    }
}
