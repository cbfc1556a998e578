using System;
using System.Collections;
using System.Collections.Generic;
using ZvitData;

namespace ZvitInterface
{
	/// <summary>
	/// Certificates whose keys an organisation's automatic processing needs, and the serials of those
	/// whose keys are already stored on the server. Rows are kept in a table so the list crosses remoting.
	/// </summary>
	[Serializable]
	public class ProposedCertList : IEnumerable<CertDS.CERTIFRow>
	{
		private readonly CertDS.CERTIFDataTable _Certs = new CertDS.CERTIFDataTable();

		public List<string> SavedCertSerials { get; } = new List<string>();

		/// <summary>
		/// A certificate already in the list (same register code) is not added again.
		/// </summary>
		public void Add(CertDS.CERTIFRow cert)
		{
			foreach (CertDS.CERTIFRow row in _Certs)
			{
				if (Equals(row["CODE"], cert["CODE"]))
					return;
			}
			_Certs.ImportRow(cert);
		}

		public IEnumerator<CertDS.CERTIFRow> GetEnumerator()
		{
			foreach (CertDS.CERTIFRow row in _Certs)
				yield return row;
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
