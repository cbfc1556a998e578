using System;

namespace ZvitInterface
{
	/// <summary>Categories of incoming messages a receive asks for.</summary>
	[Flags]
	public enum MessageCategory
	{
		/// <summary>Tax-service messages.</summary>
		PTAX = 1,
		/// <summary>Counterparties' mail (RTF documents).</summary>
		Mail = 2,
		/// <summary>Messages of the special operator's server.</summary>
		SGK = 4,
		/// <summary>Only the security (channel state) messages.</summary>
		SecurityOnly = 8,
		InfoAndGov = PTAX | SGK,
		Regular = PTAX | Mail | SGK,
		All = Regular | SecurityOnly
	}
}
