using System;

namespace DMF.Report.Document
{
	/// <summary>
	/// A check message on a document field (and table line, if any).
	/// </summary>
	[Serializable]
	public class ErorrInfo
	{
		public string filedName;
		public string errorMessage;
		public int? line;

		public ErorrInfo(string filedName, string errorMessage, int? line)
		{
			this.filedName = filedName;
			this.errorMessage = errorMessage;
			this.line = line;
		}
	}
}
