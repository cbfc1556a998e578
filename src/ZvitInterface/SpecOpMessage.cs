using System;

namespace ZvitInterface
{
	/// <summary>
	/// A message exchanged with the special-operator server: its file name and block.
	/// </summary>
	[Serializable]
	public class SpecOpMessage
	{
		public string FileName { get; set; }
		public byte[] Body { get; set; }
	}
}
