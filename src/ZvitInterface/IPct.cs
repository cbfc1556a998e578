namespace ZvitInterface
{
	using ZvitData;

	/// <summary>
	/// Reference books of the contracts for the legislation in force.
	/// </summary>
	public interface IPct
	{
		PctDS.HBOPINTERVALTYPDataTable GetPctOpIntervalTypes(int law);
		PctDS.HBOPTYPDataTable GetPctOpTypes(int law);
		PctDS.HBPCTTYPDataTable GetPctTypes(int law);
	}
}
