namespace ZvitShared.Mechanics
{
	/// <summary>Asks whether a running receive must stop at once.</summary>
	public delegate bool CheckStopReceiveDelegate();
}
