using System;

namespace ACDService.Messages
{
	/// <summary>
	/// Header only; mGroupCount records follow it in the same message.
	/// </summary>
	public struct ACDGroupsMsg
	{
		/// <summary>
		/// number of records in the rest of the message
		/// </summary>
		public Int32 mGroupCount;
	}
}
