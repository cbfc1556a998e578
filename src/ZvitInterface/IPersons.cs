namespace ZvitInterface
{
	using System.Data;
	using ZvitData;

	/// <summary>
	/// Natural persons (signers) of organisations.
	/// </summary>
	public interface IPersons
	{
		PersonDS.PHYSPERSONSDataTable GetPersonByINNAndIDORG(long firmCode, string inn);
		DataTable GetPersonsSignDrfoMatrix(long firmCode, string drfo);
	}
}
