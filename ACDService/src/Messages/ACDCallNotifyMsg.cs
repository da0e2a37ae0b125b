/*
 * Fixed-layout call event with three fixed-length strings and three Int32 fields.
 * ByteArrayToACDCallNotifyMsg swaps every integer from network order and trims trailing NULs from
 * every string.
 */
using System;

using System.Runtime.InteropServices;

namespace ACDService.Messages
{
    //struct acd_call_notify_msg
    public struct ACDCallNotifyMsg
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = AcdStatMsgHelper.MAX_GROUP_NAME_LENGTH)]
        public string mGroup;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = AcdStatMsgHelper.MAX_CALLID_LENGTH)]
        public string mCallID;
        public Int32 mCallState;
        public Int32 mReason;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = AcdStatMsgHelper.MAX_AGENT_NAME_LENGTH)]
        public string mAgentName;
        public Int32 mQueueSize;
    }
}
