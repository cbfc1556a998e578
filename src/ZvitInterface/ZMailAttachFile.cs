namespace ZvitInterface
{
	using System;

	/// <summary>
	/// A file attached to an e-mail.
	/// </summary>
	[Serializable]
	public class ZMailAttachFile
	{
		public ZMailAttachFile(string fileName, byte[] data)
		{
			FileName = fileName;
			Data = data;
		}

		public string FileName { get; }
		public byte[] Data { get; }
	}
}
