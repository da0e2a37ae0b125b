/*
 * Method identifiers with an explicit int base type and fixed values for subscribe and get
 * requests.
 */
namespace ACDService.Enums
{
    public enum ACDMethodID : int
    {
        ACD_STATUS_SUBSCRIBE         = 0,
        ACD_CALL_SUBSCRIBE           = 1,
        ACD_CDR_SUBSCRIBE            = 2,
        ACD_CONFIG_SUBSCRIBE         = 3,
        ACD_STATUS_GET               = 4,
        ACD_GROUPS_GET               = 5,
        ACD_AGENTS_GET               = 6,
        ACD_OVERALL_AGENTS_GET       = 7
    };
}
