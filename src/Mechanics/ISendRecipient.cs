/*
 * Declares get/set properties of one recipient's document for a send: its identity, number, name
 * and date, notice and contact settings, send position and flags, a warning text and a URL. It
 * holds no logic of its own.
 */
using System;
using System.Collections.Generic;
using ZvitInterface;

namespace ZvitShared.Mechanics
{
	/// <summary>What a send needs to know of the document sent to one recipient.</summary>
	public interface ISendRecipient
	{
		string GUID { get; set; }
		string OWNEREDRPOU { get; set; }
		string CharCode { get; set; }
		string DocName { get; set; }
		string DocNum { get; set; }
		DateTime? DocDate { get; set; }
		string PortalCode { get; set; }
		bool ExpressNotif { get; set; }
		string ContactEmail { get; set; }
		short SDoc { get; set; }
		int SendMain { get; set; }
		int CurrentPosition { get; set; }
		bool Multisided { get; set; }
		bool OnlyHref { get; set; }
		List<SpecOpWebDocContact> DocSendContacts { get; set; }
		string WarnMessage { get; set; }
		string DocUrl { get; set; }
	}
}
