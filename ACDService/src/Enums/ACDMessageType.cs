/*
 * Message kinds request, response and event, which ReceiverState.acdMsgType holds.
 */
namespace ACDService.Enums
{
    public enum ACDMessageType
    {
        ACD_STAT_MSG_REQUEST        = 0,
        ACD_STAT_MSG_RESPONSE       = 1,
        ACD_STAT_MSG_EVENT          = 2
    };
}
