/*
 * Part of the mailer class that keeps mail-wide state: a static count of active mail-receiving
 * threads that shows and hides one shared status progress indicator, a byte-prefix test kept
 * alongside a packed-zip signature, and disposal of the send context.
 */
using System;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using DMF.Client;
using DMF.Document;
using DMF.Config;
using Infragistics.Win;
using Infragistics.Win.UltraWinEditors;
using DMF.Report;
using ZvitInterface;
using ZvitShared.Helpers;
using ZvitShared.Resource;
using ZvitData;
using TXTextControl;
using System.Security.Cryptography.X509Certificates;
using System.Data;
using ZipLib = ICSharpCode.SharpZipLib;


namespace ZvitShared.Mechanics {
	public partial class Mailer : IDisposable {
		#region Ở REFACT
		public static bool IgnoreCurrentFiles { get; private set; }
        private static DateTime WebGtLastSendError;
        private static object _SyncWebGtLastSendErrorObj = new object();
        #endregion Ở REFACT

        public const string REG_ZVIT_INFO = @"software\RenroDor\ZvitInfo";
		public const string REG_VALUE_LASTRECEIVE = "LastReceive";
		const int DOC_TYPE_PRINT_QUERY = 118;

		private static byte[] UA1_CRYPT = Encoding.ASCII.GetBytes("UA1_CRYPT");

		ZvitShared.Helpers.Ctx _Ctx;
		public ZvitShared.Helpers.Ctx Ctx { get { return _Ctx; } }
		object _SyncCertQry = new object();
		SendContext _SendContext;

		static int _MailReceivingThreads;

		static readonly string className;
		static bool noShowNstMailMsg;

		private ZvitInterface.CertSk _savedCert;

		private const string SET_EDRPOU = "EDRPOU";
		private const string SET_DEPT = "DEPT";
		private const string SET_LASTMAILRCVDATE = "LASTRCVDATE";
		const string MailerProcessMsg = "Mailer.ProcessMessage";

		#region Ở REFACT

		static Mailer()
		{
			className = "Mailer.";
			noShowNstMailMsg = false;
		}

		#endregion Ở REFACT

        /// <summary>
        /// Because noShowNstMailMsg is static, building any Mailer resets that flag for every
        /// instance.
        /// </summary>
        public Mailer(ZvitShared.Helpers.Ctx context)
		{
			this._Ctx = context;
			noShowNstMailMsg = false;
		}

		#region Ở REFACT

        private static ZvitInterface.ISpecOp SpecOpIntf { get { return DMFEnvironment.GetObject<ZvitInterface.ISpecOp>(); } }
		

        private static DateTime START_UNIX_DATE = new DateTime(1970, 1, 1);
	

        private static byte[] ZIP_SIGNATURE = Encoding.GetEncoding(1251).GetBytes("PACKED_ZIP\x00");
        /// <summary>
        /// Returns true only when each byte of p equals the byte at the same index at the start of
        /// m; a null argument or an m shorter than p gives false, and an empty p with a non-null m
        /// gives true.
        /// </summary>
        private static bool IsByteArrayPrefix(byte[] p, byte[] m)
		{
			if (p == null || m == null || m.Length < p.Length) { return false; }
			for (var i = 0; i < p.Length; ++i)
				if (p[i] != m[i]) { return false; }
			return true;
		}

        private void IncRcvThreadsCnt()
		{
			// The indicator is shown only on the move from 0 to 1, so parallel receivers share one
			// indicator; each call needs a matching DecRcvThreadsCnt.
			if (Interlocked.Increment(ref _MailReceivingThreads) == 1)
				_Ctx.ShowStatusProgress(MailResource.WaitRcv);
		}
		private void DecRcvThreadsCnt()
		{
			// Hides only when the count returns exactly to 0; an unpaired decrement from 0 yields
			// -1, skips the hide, and the next line puts the count back to 0.
			if (Interlocked.Decrement(ref _MailReceivingThreads) == 0)
				_Ctx.HideStatusProgress();
			if (_MailReceivingThreads < 0) _MailReceivingThreads = 0;
		}

		#endregion Ở REFACT

		public void Dispose()
		{
			// Only the send context is released; the Ctx passed to the constructor is left to its
			// owner.
			if (_SendContext != null)
				_SendContext.Dispose();
		}
	}
}
