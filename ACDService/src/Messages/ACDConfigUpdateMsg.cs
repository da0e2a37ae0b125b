/*
 * Defines a flat record of group name, agent name, status code and agent full name, with
 * fixed-size strings so it marshals as one byte block.
 */
using System;
using System.Runtime.InteropServices;

namespace ACDService.Messages
{
	public struct ACDConfigUpdateMsg
	{
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = AcdStatMsgHelper.MAX_GROUP_NAME_LENGTH)]
		public String mGroupName;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = AcdStatMsgHelper.MAX_AGENT_NAME_LENGTH)]
		public String mAgentName;
		public Int32 mStatus;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
		public String mAgentFullName;
	}
}
