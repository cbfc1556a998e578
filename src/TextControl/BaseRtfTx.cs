namespace ZvitShared.TextControl
{
	public static class BaseRtfTx
	{
		/// <summary>
		/// Text frame ids of the editor; a field outside every frame lies on the page (id -1).
		/// </summary>
		public enum TextFrameID
		{
			Page = -1
		}
	}
}
