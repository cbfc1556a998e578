using System;
using ZvitInterface;
using ZvitInterface.RstCommon;

namespace ZvitDocFlowInterface.Rst.V2
{
	/// <summary>
	/// A search over the document-flow register: whose documents, which register, the filter
	/// conditions; the search returns it with the found primary documents filled in.
	/// </summary>
	[Serializable]
	public class DFDocSeekRstParams
	{
		public long IdOrg { get; set; }
		public long IdUser { get; set; }
		public DocRstTypes RstType { get; set; }
		public ConditionsCollection Conditions { get; set; }
		/// <summary>Whether the search also returns the summary rows.</summary>
		public bool RetSummaries { get; set; }
		public LightweightSerializableDS<PrimaryDocRstDS> PrimaryDocRstDS { get; set; }
	}
}
