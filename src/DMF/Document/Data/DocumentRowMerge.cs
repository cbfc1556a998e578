using System;

namespace DMF.Document.Data
{
	/// <summary>
	/// Cells of a table row joined into one, from the column StartField over Count columns.
	/// </summary>
	[Serializable]
	public class DocumentRowMerge
	{
		public string StartField { get; set; }
		public int Count { get; set; }
	}
}
