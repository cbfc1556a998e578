using System;

namespace DMF.Config
{
	/// <summary>
	/// An application service the client can switch to.
	/// </summary>
	[Serializable]
	public class ServiceDescription
	{
		public Uri Address { get; set; }
	}
}
