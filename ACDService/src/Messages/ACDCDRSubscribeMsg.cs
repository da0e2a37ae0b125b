/*
 * Fixed-layout request with a group name buffer and a subscription flag. Its reader swaps only the
 * flag to host order.
 */
using System;

using System.Runtime.InteropServices;

namespace ACDService.Messages
{
    //  message acd_cdr_subscribe_req acd_cdr_subscribe_msg;
    public struct ACDCDRSubscribeMsg
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = AcdStatMsgHelper.MAX_GROUP_NAME_LENGTH)]
        public string mGroup;
        public Int32 mSubscription; // 0 - subscribe 1 - unsubscribe
    }
}
