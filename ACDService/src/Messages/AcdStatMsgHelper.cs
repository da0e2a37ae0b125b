/*
 * Converts between message structs and raw bytes. Each ByteArrayTo method copies the first
 * Marshal.SizeOf bytes of the array into an unmanaged buffer and marshals them into the matching
 * struct. It then swaps the struct's integer fields from network (big-endian) order to host order
 * with IPAddress.NetworkToHostOrder and trims trailing NUL characters from its fixed-length
 * strings. StructureToByteArray goes the other way without any byte-order conversion, so fields
 * must already be in the order the receiver expects.
 */
using System;
using System.Runtime.InteropServices;
using System.Net;

namespace ACDService.Messages
{
    public static class AcdStatMsgHelper
    {
        /// <summary>
        /// Character counts of the ByValTStr buffers in the message structs. Changing one changes
        /// the marshalled struct size and every field offset after it, so both ends of the
        /// connection must agree.
        /// </summary>
        public const int MAX_AGENT_NAME_LENGTH = 16;
        public const int MAX_CALLER_NAME_LENGTH = 32;
        public const int MAX_GROUP_NAME_LENGTH = 16;
        public const int MAX_CALLID_LENGTH = 64;
        public const Int16 ACD_STAT_VERSION = 6;

        /// <summary>
        /// 4 * 1024 gives 4096 bytes.
        /// </summary>
        public const int MAX_ACD_MESSAGE_SIZE = 4 * 1024;

        /// <summary>
        /// Because the seed is fixed, this generator produces the same sequence every time the
        /// process starts.
        /// </summary>
        public static System.Random randObj = new System.Random(int.MaxValue);

        public static byte[] StructureToByteArray(object obj)
        {
            // Marshal.SizeOf gives the unmanaged size, which includes the fixed string buffers;
            // the returned array is exactly that long.
            int len = Marshal.SizeOf(obj);

            byte[] arr = new byte[len];

            IntPtr ptr = Marshal.AllocHGlobal(len);

            // Fields are written in declaration order, with strings copied into their fixed
            // buffers.
            Marshal.StructureToPtr(obj, ptr, true);

            Marshal.Copy(ptr, arr, 0, len);

            // The buffer is freed after the copy, and the returned array does not depend on it.
            Marshal.FreeHGlobal(ptr);

            return arr;
        }

        /// <summary>
        /// The array must hold at least Marshal.SizeOf(ACDStatMsgHeader) bytes from index 0;
        /// otherwise Marshal.Copy throws before any parsing.
        /// </summary>
        public static void ByteArrayToMsgHeader(byte[] bytearray, out ACDStatMsgHeader obj)
        {
            obj = new ACDStatMsgHeader();
            int len = Marshal.SizeOf(obj);
            IntPtr i = Marshal.AllocHGlobal(len);
            Marshal.Copy(bytearray, 0, i, len);
            try
            {
                // If PtrToStructure throws, obj keeps the default instance created above.
                obj = (ACDStatMsgHeader)Marshal.PtrToStructure(i, obj.GetType());
            }
            catch (Exception)
            {
            }

            Marshal.FreeHGlobal(i);

            // On a little-endian host, an Int32 whose wire bytes are 00 00 00 07 reads as
            // 0x07000000 before this swap and as 7 after it. On a big-endian host the call changes
            // nothing.
            obj.mCommandID = IPAddress.NetworkToHostOrder(obj.mCommandID);
            obj.mReasonID = IPAddress.NetworkToHostOrder(obj.mReasonID);
            obj.mTransactionID = IPAddress.NetworkToHostOrder(obj.mTransactionID);
            obj.mType = IPAddress.NetworkToHostOrder(obj.mType);
            obj.mVersion = IPAddress.NetworkToHostOrder(obj.mVersion);
                   
            obj.mTimestamp = IPAddress.NetworkToHostOrder(obj.mTimestamp);
            obj.mSize = IPAddress.NetworkToHostOrder(obj.mSize);
        }

        /// <summary>
        /// Follows the same copy, marshal and free pattern as the header reader; mAgentCount is the
        /// only integer to swap.
        /// </summary>
        public static void ByteArrayToACDAgentsMsg(byte[] bytearray, out ACDAgentsMsg obj)
        {
            obj = new ACDAgentsMsg();
            int len = Marshal.SizeOf(obj);
            IntPtr i = Marshal.AllocHGlobal(len);
            Marshal.Copy(bytearray, 0, i, len);
            try
            {
                obj = (ACDAgentsMsg)Marshal.PtrToStructure(i, obj.GetType());
            }
            catch (Exception)
            {
            }

            Marshal.FreeHGlobal(i);

            obj.mAgentCount = IPAddress.NetworkToHostOrder(obj.mAgentCount);
            // TrimEnd removes only trailing NUL characters, so "Sales" followed by NULs becomes
            // "Sales", and any NUL inside the name is kept.
            obj.mGroupName = obj.mGroupName.TrimEnd(new char[] { '\0' });
        }

        /// <summary>
        /// Reads a call event, swapping mCallState, mQueueSize and mReason and trimming its three
        /// strings.
        /// </summary>
        public static void ByteArrayToACDCallNotifyMsg(byte[] bytearray, out ACDCallNotifyMsg obj)
        {
            obj = new ACDCallNotifyMsg();
            int len = Marshal.SizeOf(obj);
            IntPtr i = Marshal.AllocHGlobal(len);
            Marshal.Copy(bytearray, 0, i, len);
            try
            {
                obj = (ACDCallNotifyMsg)Marshal.PtrToStructure(i, obj.GetType());
            }
            catch (Exception)
            {
            }

            Marshal.FreeHGlobal(i);

            obj.mCallState = IPAddress.NetworkToHostOrder(obj.mCallState);
            obj.mQueueSize = IPAddress.NetworkToHostOrder(obj.mQueueSize);
            obj.mReason = IPAddress.NetworkToHostOrder(obj.mReason);
            obj.mAgentName = obj.mAgentName.TrimEnd(new char[] { '\0' });
            obj.mCallID = obj.mCallID.TrimEnd(new char[] { '\0' });
            obj.mGroup = obj.mGroup.TrimEnd(new char[] { '\0' });
        }

        /// <summary>
        /// Reads a call subscription, swapping mSubscription and trimming mGroup.
        /// </summary>
        public static void ByteArrayToACDCallSubscribeMsg(byte[] bytearray, out ACDCallSubscribeMsg obj)
        {
            obj = new ACDCallSubscribeMsg();
            int len = Marshal.SizeOf(obj);
            IntPtr i = Marshal.AllocHGlobal(len);
            Marshal.Copy(bytearray, 0, i, len);
            try
            {
                obj = (ACDCallSubscribeMsg)Marshal.PtrToStructure(i, obj.GetType());
            }
            catch (Exception)
            {
            }

            Marshal.FreeHGlobal(i);

            obj.mSubscription = IPAddress.NetworkToHostOrder(obj.mSubscription);
            obj.mGroup = obj.mGroup.TrimEnd(new char[] { '\0' });
        }

        /// <summary>
        /// Reads a call record, swapping the start time, both durations, the state and the reason,
        /// then trimming group, agent, call ID and caller.
        /// </summary>
        public static void ByteArrayToACDCDRNotifyMsg(byte[] bytearray, out ACDCDRNotifyMsg obj)
        {
            obj = new ACDCDRNotifyMsg();
            int len = Marshal.SizeOf(obj);
            IntPtr i = Marshal.AllocHGlobal(len);
            Marshal.Copy(bytearray, 0, i, len);
            try
            {
                obj = (ACDCDRNotifyMsg)Marshal.PtrToStructure(i, obj.GetType());
            }
            catch (Exception)
            {
            }

            Marshal.FreeHGlobal(i);

            obj.mCallDuration = IPAddress.NetworkToHostOrder(obj.mCallDuration);
            obj.mCallState = IPAddress.NetworkToHostOrder(obj.mCallState);
            obj.mQueueDuration = IPAddress.NetworkToHostOrder(obj.mQueueDuration);
            obj.mReason = IPAddress.NetworkToHostOrder(obj.mReason);
            obj.mStartTime = IPAddress.NetworkToHostOrder(obj.mStartTime);
            obj.mGroup = obj.mGroup.TrimEnd(new char[] { '\0' });
            obj.mAgentName = obj.mAgentName.TrimEnd(new char[] { '\0' });
            obj.mCallGUID = obj.mCallGUID.TrimEnd(new char[] { '\0' });
            obj.mCaller = obj.mCaller.TrimEnd(new char[] { '\0' });
        }

        /// <summary>
        /// Only mSubscription is swapped; mGroup is returned exactly as marshalled.
        /// </summary>
        public static void ByteArrayToACDCDRSubscribeMsg(byte[] bytearray, out ACDCDRSubscribeMsg obj)
        {
            obj = new ACDCDRSubscribeMsg();
            int len = Marshal.SizeOf(obj);
            IntPtr i = Marshal.AllocHGlobal(len);
            Marshal.Copy(bytearray, 0, i, len);
            try
            {
                obj = (ACDCDRSubscribeMsg)Marshal.PtrToStructure(i, obj.GetType());
            }
            catch (Exception)
            {
            }

            Marshal.FreeHGlobal(i);

            obj.mSubscription = IPAddress.NetworkToHostOrder(obj.mSubscription);
        }

        /// <summary>
        /// mSubscription is the struct's only field and is swapped to host order.
        /// </summary>
        public static void ByteArrayToACDConfigSubscribeMsg(byte[] bytearray, out ACDConfigSubscribeMsg obj)
        {
            obj = new ACDConfigSubscribeMsg();
            int len = Marshal.SizeOf(obj);
            IntPtr i = Marshal.AllocHGlobal(len);
            Marshal.Copy(bytearray, 0, i, len);
            try
            {
                obj = (ACDConfigSubscribeMsg)Marshal.PtrToStructure(i, obj.GetType());
            }
            catch (Exception)
            {
            }

            Marshal.FreeHGlobal(i);

            obj.mSubscription = IPAddress.NetworkToHostOrder(obj.mSubscription);
        }

        /// <summary>
        /// mStatus is the only integer swapped; the agent full name, agent name and group name are
        /// trimmed of trailing NULs.
        /// </summary>
        public static void ByteArrayToACDConfigUpdateMsg(byte[] bytearray, out ACDConfigUpdateMsg obj)
        {
            obj = new ACDConfigUpdateMsg();
            int len = Marshal.SizeOf(obj);
            IntPtr i = Marshal.AllocHGlobal(len);
            Marshal.Copy(bytearray, 0, i, len);
            try
            {
                obj = (ACDConfigUpdateMsg)Marshal.PtrToStructure(i, obj.GetType());
            }
            catch (Exception)
            {
            }

            Marshal.FreeHGlobal(i);

            obj.mStatus = IPAddress.NetworkToHostOrder(obj.mStatus);
            obj.mAgentFullName = obj.mAgentFullName.TrimEnd(new char[] { '\0' });
            obj.mAgentName = obj.mAgentName.TrimEnd(new char[] { '\0' });
            obj.mGroupName = obj.mGroupName.TrimEnd(new char[] { '\0' });
        }

        /// <summary>
        /// mGroupCount is the only field converted by this reader.
        /// </summary>
        public static void ByteArrayToACDGroupsMsg(byte[] bytearray, out ACDGroupsMsg obj)
        {
            obj = new ACDGroupsMsg();
            int len = Marshal.SizeOf(obj);
            IntPtr i = Marshal.AllocHGlobal(len);
            Marshal.Copy(bytearray, 0, i, len);
            try
            {
                obj = (ACDGroupsMsg)Marshal.PtrToStructure(i, obj.GetType());
            }
            catch (Exception)
            {
            }

            Marshal.FreeHGlobal(i);

            obj.mGroupCount = IPAddress.NetworkToHostOrder(obj.mGroupCount);
        }

        /// <summary>
        /// mStatus is swapped, and mAgent and mGroup are trimmed.
        /// </summary>
        public static void ByteArrayToACDStatusMsg(byte[] bytearray, out ACDStatusMsg obj)
        {
            obj = new ACDStatusMsg();
            int len = Marshal.SizeOf(obj);
            IntPtr i = Marshal.AllocHGlobal(len);
            Marshal.Copy(bytearray, 0, i, len);
            try
            {
                obj = (ACDStatusMsg)Marshal.PtrToStructure(i, obj.GetType());
            }
            catch (Exception)
            {
            }
            Marshal.FreeHGlobal(i);

            obj.mStatus = IPAddress.NetworkToHostOrder(obj.mStatus);
            obj.mAgent = obj.mAgent.TrimEnd(new char[] { '\0' });
            obj.mGroup = obj.mGroup.TrimEnd(new char[] { '\0' });
        }

        /// <summary>
        /// Uses the same handling as ByteArrayToACDStatusMsg: mStatus is swapped, and mAgent and
        /// mGroup are trimmed.
        /// </summary>
        public static void ByteArrayToACDStatNotifyMsg(byte[] bytearray, out ACDStatNotifyMsg obj)
        {
            obj = new ACDStatNotifyMsg();
            int len = Marshal.SizeOf(obj);
            IntPtr i = Marshal.AllocHGlobal(len);
            Marshal.Copy(bytearray, 0, i, len);
            try
            {
                obj = (ACDStatNotifyMsg)Marshal.PtrToStructure(i, obj.GetType());
            }
            catch (Exception)
            {
            }

            Marshal.FreeHGlobal(i);

            obj.mStatus = IPAddress.NetworkToHostOrder(obj.mStatus);
            obj.mAgent = obj.mAgent.TrimEnd(new char[] { '\0' });
            obj.mGroup = obj.mGroup.TrimEnd(new char[] { '\0' });
        }

        /// <summary>
        /// Reads any message struct T from the start of the array, with no byte-order conversion.
        /// </summary>
        public static void ByteArrayToStructure<T>(byte[] bytearray, out T obj) where T : struct
        {
            // A default T is created so that Marshal.SizeOf and GetType can describe the layout;
            // it is also the result if PtrToStructure throws.
            obj = new T();
            int len = Marshal.SizeOf(obj);
            IntPtr i = Marshal.AllocHGlobal(len);
            Marshal.Copy(bytearray, 0, i, len);
            try
            {
                obj = (T)Marshal.PtrToStructure(i, obj.GetType());
            }
            catch (Exception)
            {
            }

            // Any byte swapping or string trimming is left to the caller.
            Marshal.FreeHGlobal(i);
        }
    }
}
