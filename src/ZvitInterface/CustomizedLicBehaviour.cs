namespace ZvitInterface
{
	/// <summary>Which subsystem's licence governs an action on a document.</summary>
	public static class CustomizedLicBehaviour
	{
		/// <summary>
		/// Signing an answer to a government query is licensed by the subsystem of the answered
		/// document's form (excise or tax invoices); anything else keeps the given subsystem.
		/// </summary>
		public static SubSystems GetSubsystemForDoc(DocActions action, SubSystems subSys, long formCode)
		{
			if (action != DocActions.Sign || subSys != SubSystems.AnswerGovQry || formCode == 0)
				return subSys;
			if (NaklFunction.IsExciseForm(formCode))
				return SubSystems.Excise;
			if (NaklFunction.IsNaklForm(formCode))
				return SubSystems.Nakl;
			return subSys;
		}
	}
}
