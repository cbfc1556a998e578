using System.Collections.Generic;
using System;
using ZvitInterface;
using ZvitInterface.RTFDoc;
using ZvitInterface.DocFlow;

namespace ZvitServer
{
	public partial class DFDocParams
	{
		// Not written yet: each throws until it is.
		public RIStatus GetDocRiStatus(long cardCode) => throw new NotSupportedException();
		public void GetFirstXchgCode(long firmCode, SDoc sDoc, RTFDocRoute route, ref DFXchgCode xchgCode, ref NNXchgMode mode) => throw new NotSupportedException();
		public DocFlowFormParamList GetNaklParams(long firmCode) => throw new NotSupportedException();
	}
}
