/*
 * Marks which message part a receive expects next, as held in ReceiverState.expectedMsgType.
 */
namespace ACDService.Enums
{
    public enum ReceiveMessageType
    {
        Ignore = 0,
        AcdMessageHeader = 1,
        AcdMessageInfo = 2,
        AcdMessageReply = 3
    }
}
