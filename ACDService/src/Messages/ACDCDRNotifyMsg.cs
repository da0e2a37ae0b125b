/*
 * Fixed-layout call record holding four fixed-length strings, sized by AcdStatMsgHelper limits,
 * and five Int32 fields. ByteArrayToACDCDRNotifyMsg fills it by swapping all five integers from
 * network order and trimming trailing NULs from all four strings.
 */
using System;

using System.Runtime.InteropServices;

namespace ACDService.Messages
{
    public struct ACDCDRNotifyMsg
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = AcdStatMsgHelper.MAX_GROUP_NAME_LENGTH)]
        public string mGroup;
        public Int32 mStartTime;
        public Int32 mQueueDuration; 
        public Int32 mCallDuration;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = AcdStatMsgHelper.MAX_CALLER_NAME_LENGTH)]
        public string mCaller;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = AcdStatMsgHelper.MAX_CALLID_LENGTH)]
        public string mCallGUID;
        public Int32 mCallState;
        public Int32 mReason;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = AcdStatMsgHelper.MAX_AGENT_NAME_LENGTH)]
        public string mAgentName;
    }
}
