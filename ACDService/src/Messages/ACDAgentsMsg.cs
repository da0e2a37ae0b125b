/*
 * Fixed-layout record pairing a group name buffer with an agent count; ByteArrayToACDAgentsMsg
 * fills it.
 */
using System;

using System.Runtime.InteropServices;


namespace ACDService.Messages
{
   //acd_agents_msg
    public struct ACDAgentsMsg
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = AcdStatMsgHelper.MAX_GROUP_NAME_LENGTH)]
        public string mGroupName;//'\0' terminated

        public Int32  mAgentCount;
    }
}
