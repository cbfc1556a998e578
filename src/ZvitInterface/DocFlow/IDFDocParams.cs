namespace ZvitInterface.DocFlow
{
	using System.Collections.Generic;
	using ZvitInterface.RTFDoc;

	/// <summary>
	/// Parameters of the document flow (exchange codes, routes, reference values).
	/// </summary>
	public interface IDFDocParams
	{
		RIStatus GetDocRiStatus(long cardCode);
		void GetFirstXchgCode(long firmCode, SDoc sDoc, RTFDocRoute route, ref DFXchgCode xchgCode, ref NNXchgMode mode);
		DocFlowFormParamList GetNaklParams(long firmCode);
		Dictionary<long, string> GetSprValues(string sprName, int firmCode);
	}
}
