/*
 * Fixed-layout request with a group name buffer and a subscription flag. Its reader swaps the flag
 * and trims the group name.
 */
using System;

using System.Runtime.InteropServices;

namespace ACDService.Messages
{
    // message acd_call_subscribe_msg
    public struct ACDCallSubscribeMsg
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = AcdStatMsgHelper.MAX_GROUP_NAME_LENGTH)]
        public string mGroup;
        public Int32 mSubscription; // 0 - subscribe 1 - unsubscribe
    }
}
