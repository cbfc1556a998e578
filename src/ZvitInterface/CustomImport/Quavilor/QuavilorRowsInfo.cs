using System;

namespace ZvitInterface.CustomImport.Quavilor
{
	/// <summary>Where a position of an imported document was found: the file and its position.</summary>
	[Serializable]
	public class QuavilorRowsInfo
	{
		public string FileName { get; set; }
		public string Pos { get; set; }
	}
}
