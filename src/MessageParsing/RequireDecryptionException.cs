using System;
using System.Collections.Generic;
using ZvitInterface.UniCrypt;

namespace ZvitShared.MessageParsing
{
	/// <summary>
	/// An encrypted block met without the key to open it: carries the recipients' certificates so
	/// that the caller can ask for a matching key.
	/// </summary>
	public class RequireDecryptionException : Exception
	{
		public RequireDecryptionException(List<UACertInfo> recipients, string bufferType)
			: base("Для розшифрування потрібен ключ одержувача (" + bufferType + ")")
		{
			Recipients = recipients ?? new List<UACertInfo>();
			BufferType = bufferType;
		}

		public List<UACertInfo> Recipients { get; }
		public string BufferType { get; }
	}
}
