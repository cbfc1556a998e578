using System;

namespace DMF.Document
{
	/// <summary>
	/// The RTF layout of a document template; fields are marked in the text by their names.
	/// </summary>
	[Serializable]
	public class RTFReport
	{
		public string RTFShema { get; set; }
	}
}
