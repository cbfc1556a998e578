namespace ZvitShared.Mechanics
{
	/// <summary>Reserve web services for sending (SendThParams.rsvWebser); rsvNone is no reserve service.</summary>
	public static class Webser
	{
		public const short rsvNone = 0;
	}
}
