/*
 * Sends a command and blocks until the text gathered so far holds a given number of lines or a
 * deadline passes, then returns that text. The text is built in the StringBuilder of one static
 * helper, so every call shares it. Send only creates, reads and clears that builder and waits on
 * its event. The wait ends early only if the receiving side appends to strbuilder and sets _mrEvnt
 * while holding the helper's lock.
 */
using KComm.Connections;
using System;
using System.Text;
using System.Threading;

namespace KComm.KMessage
{
    public class SynchSendWaitForXLine
    {
        public class ReceiverSenderHelper
        {
            /// <summary>
            /// Null while no Send is waiting. Send sets it to a new builder at the start and back
            /// to null at the end.
            /// </summary>
            public StringBuilder strbuilder = null;
            public DateTime lastReceptionTime;
            public ManualResetEvent _mrEvnt = new ManualResetEvent(false);
        }

        public static ReceiverSenderHelper kMsgReceiverSenderHelper = new ReceiverSenderHelper();

        /// <summary>
        /// Sends the command and waits till the answer holds the given number of lines or the wait runs out
        /// </summary>
        /// <returns>The text received meanwhile</returns>
        public static string Send(Connection connection, string command, int lines, int waitInSeconds)
        {
            ReceiverSenderHelper helper = kMsgReceiverSenderHelper;
            lock (helper)
            {
                // The builder is created under the lock before the command goes out, so an answer
                // arriving right after the send already has somewhere to go.
                helper.strbuilder = new StringBuilder();
                connection.Send(command);
            }

            DateTime maxWait = DateTime.Now.AddSeconds(waitInSeconds);
            while (true)
            {
                lock (helper)
                {
                    if (helper.strbuilder.ToString().Split('\n').Length > lines)
                    {
                        break;
                    }
                    // The event is reset inside the lock, after the check. A set that comes after
                    // this reset still wakes the WaitOne below, so an arrival between the check
                    // and the wait is not missed.
                    helper._mrEvnt.Reset();
                }
                TimeSpan left = maxWait - DateTime.Now;
                // The time left is recomputed each round, so repeated wake-ups never stretch the
                // total wait. A timeout returns whatever partial text has arrived.
                if (left <= TimeSpan.Zero || !helper._mrEvnt.WaitOne(left))
                {
                    break;
                }
            }

            lock (helper)
            {
                string text = helper.strbuilder.ToString();
                helper.strbuilder = null;
                return text;
            }
        }
    }
}
