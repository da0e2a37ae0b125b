/*
 * Codes for why a call ended, given explicit values 0 to 4 so each name stays tied to its integer.
 */
namespace ACDService.Enums
{
    public enum ACDCallCloseReasons
    {
        ACD_CALL_CLOSED_BY_CALLER     = 0,
        ACD_CALL_CLOSED_BY_AGENT      = 1,
        ACD_CALL_TIMEDOUT             = 2,
        ACD_CALL_TRANSFERED           = 3,
        ACD_CALL_REJECTED             = 4
    };
}
