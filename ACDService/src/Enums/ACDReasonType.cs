/*
 * Result codes; ReceiverState.acdReason starts at ACD_OK.
 */
namespace ACDService.Enums
{
    public enum ACDReasonType: int { 
      ACD_OK          = 0,
      ACD_FAILURE     = 1,
      ACD_NOT_SUPPORTED = 2 
    };
}
