using DMF.Document;
using System.Collections.Generic;
using System.Data;
using System;
using ZvitData;
using ZvitInterface.DocFlow;
using ZvitInterface.RTFDoc;
using ZvitInterface.UniCrypt;
using ZvitInterface;

namespace ZvitServer
{
	public partial class Reps
	{
		// Not written yet: each throws until it is.
		public List<Guid> ExportPortableDBF(List<long> cardCodes, long firmCode, long idUser, bool newFormat) => throw new NotSupportedException();
	}
}
