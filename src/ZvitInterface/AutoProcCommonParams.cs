using System;
using System.Collections.Generic;

namespace ZvitInterface
{
	/// <summary>
	/// Parameters of an organisation's automatic processing that are common to all its items.
	/// </summary>
	[Serializable]
	public class AutoProcCommonParams
	{
		/// <summary>
		/// Pause between runs, in milliseconds.
		/// </summary>
		public int Interval { get; set; }
		public bool ReceiveMail { get; set; }
		public bool ReceiveEmailCertAll { get; set; }
		/// <summary>
		/// Days on which mail is received: 1 is Monday ... 7 (or 0) is Sunday. Null or empty means every day.
		/// </summary>
		public List<int> RcvMailDays { get; set; }
		/// <summary>
		/// Only the time of day counts; null leaves that side of the window open.
		/// </summary>
		public DateTime? RcvMailTimeStart { get; set; }
		public DateTime? RcvMailTimeEnd { get; set; }
		public bool QuerySignCert { get; set; }
		public bool QueryCryptCert { get; set; }
		public bool DuplicateProtocolMessages { get; set; }
		public bool CheckEDK { get; set; }
		public bool ReplaceDocDataWithEDKData { get; set; }
		public bool UseOCSP_TSP { get; set; }
		public bool UseGovTSP { get; set; }
		public bool PrintDocRek { get; set; }
		public bool FillSigner { get; set; }
		public bool ShowSignersInQR { get; set; }
	}
}
