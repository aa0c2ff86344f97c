/*
 * Protocol 3000 parser. Commands are text starting with # and ending in a carriage return, and
 * answers are lines of the form "~nn@…". parseData scans each line of an answer and updates the
 * inherited handshake flag, security state and protocol version. GetSentPacketAcknowledgedId reads
 * the packet number out of a file-upload acknowledgment.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace KComm.Protocols
{
    public class Protocol3000 : Protocol
    {
        /// <summary>
        /// Each pattern except packetAnswer is anchored at the start of a line. packetAnswer is run
        /// on the whole answer and may match anywhere in it.
        /// </summary>
        static readonly Regex handshakeAnswer = new Regex(@"^~\d+@ OK");
        static readonly Regex securityAnswer = new Regex(@"^~\d+@SECUR ([01])\b");
        static readonly Regex versionAnswer = new Regex(@"^~\d+@PROT-VER 3000:(\d+)\.(\d+)");
        static readonly Regex packetAnswer = new Regex(@"@LOAD (\d+) OK");

        public override string handshake()
        {
            return "#\r";
        }

        public override string security()
        {
            return "#SECUR?\r";
        }

        public override void parseData(string data)
        {
            // Splitting on both \r and \n leaves empty strings between them, and those match no
            // pattern. An answer may hold several lines, and a later line overrides what an
            // earlier one set.
            foreach (string line in data.Split('\r', '\n'))
            {
                if (handshakeAnswer.IsMatch(line))
                {
                    handShakeReceived = true;
                }

                Match match = securityAnswer.Match(line);
                if (match.Success)
                {
                    // SECUR 1 gives ON and SECUR 0 gives OFF. The \b keeps an answer such as
                    // "SECUR 10" from matching.
                    securityReceived = match.Groups[1].Value == "1" ? SECURITY.ON : SECURITY.OFF;
                }

                match = versionAnswer.Match(line);
                if (match.Success)
                {
                    // Example: "~01@PROT-VER 3000:2.1" gives major 2 and minor 1. A digit run too
                    // long for an int makes int.Parse throw.
                    protocol_ver_mayor = int.Parse(match.Groups[1].Value);
                    protocol_ver_minor = int.Parse(match.Groups[2].Value);
                }
            }
        }

        public override void parseData(ref byte[] data)
        {
            parseData(BytesToString(data));
        }

        public string BytesToString(byte[] data)
        {
            // ASCII decoding turns each byte above 127 into '?'.
            return Encoding.ASCII.GetString(data);
        }

        /// <summary>
        /// The packet number that a file-upload answer "~nn@LOAD packet OK" acknowledges, or null where the answer names none
        /// </summary>
        public int? GetSentPacketAcknowledgedId(byte[] answer)
        {
            // An upload's final answer, such as "LOAD file.bin,1000 OK", has no digits right after
            // "LOAD ", so it does not match.
            Match match = packetAnswer.Match(BytesToString(answer));
            if (!match.Success)
            {
                return null;
            }
            return int.Parse(match.Groups[1].Value);
        }
    }
}
