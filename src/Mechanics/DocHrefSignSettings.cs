/*
 * Declares a parameterless exception type and two data holders: HrefKvt pairs a byte array with
 * the HrefPartners it refers to, each giving a counterparty's identifiers, name, contacts,
 * certificate state and certificate bytes.
 */
using System;
using System.Collections.Generic;
using ZvitInterface;

namespace ZvitShared.Mechanics
{
	/// <summary>
	/// Помилки для загортання.
	/// </summary>
	public class DocHrefSignSettingsException : Exception
	{
		/// <summary>
		/// Takes no message or inner exception, so the type alone identifies the failure.
		/// </summary>
		public DocHrefSignSettingsException() { }
	}

	/// <summary>
	/// Контрагенти на які є посилання.
	/// </summary>
	public class HrefPartners
	{
		#region public properties.

		public string Edrpou { get; set; }
		public string Dept { get; set; }
		public string Name { get; set; }
		public PartnerCertState CertState { get; set; }
		public IEnumerable<byte[]> Certs { get; set; }
		public bool SendUrl { get; set; }
		public string Phone { get; set; }
		public string EMail { get; set; }
		#endregion public properties.
	}

	public class HrefKvt
	{
		#region public properties.
		public byte[] Kvt { get; set; }
		public IEnumerable<HrefPartners> XchangeSides { get; set; }
		#endregion public properties.
	}
}
