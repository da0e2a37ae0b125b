/*
 * Internal call-state codes with explicit values for arrived, answered and closed.
 */
namespace ACDService.Enums
{
    enum ACDCallStates
    {
        ACD_CALL_ARRIVED    = 0,
        ACD_CALL_ANSWERED   = 1,
        ACD_CALL_CLOSED     = 2
    }
}
