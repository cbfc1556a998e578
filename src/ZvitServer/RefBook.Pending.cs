using System.Collections.Generic;
using System.Data;
using System;
using ZvitInterface;

namespace ZvitServer
{
	public partial class RefBook
	{
		// Not written yet: each throws until it is.
		public string GetDictCaptionByName(string tableName) => throw new NotSupportedException();
		public Dictionary<string, string> GetDictParamByCode(int dicId) => throw new NotSupportedException();
	}
}
