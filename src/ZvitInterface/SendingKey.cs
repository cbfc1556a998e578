using System;
using ZvitInterface.UniCrypt;

namespace ZvitInterface
{
	/// <summary>
	/// A secret key handed to the automatic-processing service: a key file body or a token, with its password.
	/// </summary>
	[Serializable]
	public class SendingKey
	{
		public long IdOrg { get; set; }
		public long Code { get; set; }
		public string Serial { get; set; }
		public CertAppointment Appointment { get; set; }
		public byte[] SkBody { get; set; }
		public UADongleId Token { get; set; }
		public string SkPwd { get; set; }
	}
}
