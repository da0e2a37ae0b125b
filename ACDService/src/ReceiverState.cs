/*
 * Mutable receive bookkeeping for one socket: which message part comes next, the command, reason,
 * type and date values, and the expected and received byte counts. All fields are public.
 */
using System.Net.Sockets;
using ACDService.Enums;

namespace ACDService
{
    public class ReceiverState
    {
        public Socket tcpSocket;
        public ReceiveMessageType expectedMsgType;
        public short acdCommand = 0;
        public ACDReasonType acdReason = ACDReasonType.ACD_OK;
        public ACDMessageType acdMsgType;
        public int acdDate;
        public int expectedByteCount = 0;
        public int receivedByteCount = 0;
    }
}
