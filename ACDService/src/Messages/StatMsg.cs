/*
 * Declares a message header and three agent/group records whose strings have fixed sizes, so each
 * marshals as a flat byte block. The notify and status records share one layout, and the subscribe
 * record differs only in its unsigned last field.
 */
using System;
using System.Runtime.InteropServices;

namespace ACDService.Messages
{
	/// <summary>
	/// Structs default to sequential layout, so field order here is the marshaled order and
	/// reordering shifts every offset.
	/// </summary>
	public struct ACDStatMsgHeader
	{
		public short mVersion;
		public short mType;
		public short mCommandID;
		public short mReasonID;
		public Int32 mTransactionID;
		public Int32 mSize;
		public Int32 mTimestamp;
	}

	public struct ACDStatusMsg
	{
		/// <summary>
		/// ByValTStr embeds the string inline as a fixed-length character array, and longer values
		/// are truncated to fit.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = AcdStatMsgHelper.MAX_AGENT_NAME_LENGTH)]
		public String mAgent;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = AcdStatMsgHelper.MAX_GROUP_NAME_LENGTH)]
		public String mGroup;
		public Int32 mStatus;
	}

	public struct ACDStatNotifyMsg
	{
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = AcdStatMsgHelper.MAX_AGENT_NAME_LENGTH)]
		public String mAgent;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = AcdStatMsgHelper.MAX_GROUP_NAME_LENGTH)]
		public String mGroup;
		public Int32 mStatus;
	}

	public struct ACDStatSubscribeMsg
	{
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = AcdStatMsgHelper.MAX_AGENT_NAME_LENGTH)]
		public String mAgent;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = AcdStatMsgHelper.MAX_GROUP_NAME_LENGTH)]
		public String mGroup;
		public UInt32 mSubscription;
	}
}
