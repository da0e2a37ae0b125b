using System;


namespace ACDService.Messages
{
    // message acd_config_subscribe_req
    public struct ACDConfigSubscribeMsg
    {
        /// <summary>
        /// This is the only field, so the message is 4 bytes and the value arrives big-endian.
        /// </summary>
        public Int32 mSubscription; // 0 - subscribe 1 - unsubscribe
    }
}
