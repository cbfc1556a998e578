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
		/// <summary>The protected mail channel (POP3 with its session and progress): the receive starts the
		/// mail thread only for it; the tax service's messages come through it, so the default receives (ReceiveCorrespondence's
		/// PTAX | Mail | SGK, Mailer.Receive's InfoAndGov) ask for it as PTAX.</summary>
		SecurityOnly = PTAX,
		InfoAndGov = PTAX | SGK,
		Regular = PTAX | Mail | SGK,
		All = Regular | SecurityOnly
	}
}
