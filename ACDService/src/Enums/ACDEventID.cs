/*
 * Event identifiers with an explicit int base type and fixed values 0 to 5.
 */
namespace ACDService.Enums
{
    public enum ACDEventID : int
    {
        ACD_STATUS_NOTIFY            = 0,
        ACD_CDR_NOTIFY               = 1,
        ACD_CALL_NOTIFY              = 2,
        ACD_GROUP_UPDATE             = 3,
        ACD_AGENT_UPDATE             = 4,
        ACD_OVERALL_AGENT_UPDATE     = 5
    };
}
