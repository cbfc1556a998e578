using System;

namespace ZvitInterface
{
	/// <summary>A message downloaded from a web gateway: its id there and its file name.</summary>
	[Serializable]
	public class WebGateMessage
	{
		public string Id { get; set; }
		public string FileName { get; set; }
	}
}
