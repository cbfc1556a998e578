using System.Collections.Generic;
using DMF.Config;
using ZvitInterface.UniCrypt;

namespace ZvitInterface.DocFlowPostamtSupport
{
	/// <summary>
	/// Receives the documents waiting for an organisation on the tax service's postamt: lists
	/// them, downloads each into the incoming register (where mail processing takes it from) and
	/// confirms its receipt. The postamt knows the organisation by its id signed with its key.
	/// The counters may be read from another thread while a receive runs.
	/// </summary>
	public class DocFlowPostamtRcvOperator
	{
		private volatile int _MessagesAll;
		private volatile int _MessagesReceived;

		public int MessagesAll => _MessagesAll;
		public int MessagesReceived => _MessagesReceived;

		public void Receive(long firmCode, long idUser, string edrpou, string dept, byte[] cert, byte[] sk, UADongleId token, string pwd,
			ZvitShared.Mechanics.CheckStopReceiveDelegate needStop)
		{
			IDocFlowPostamt postamt = DMFEnvironment.GetObject<IDocFlowPostamt>();
			ISpecOp specOp = DMFEnvironment.GetObject<ISpecOp>();
			if (UniCryptWrapper.MakeSign(specOp.MakeUserId(edrpou, dept), out byte[] signedId, sk, token, cert, pwd,
				ObjHelper.GetGlobalConfig.InteropMode) != 0)
			{
				Logger.LogError("DocFlowPostamtRcvOperator.Receive", "The organisation id could not be signed");
				return;
			}

			List<DocPostamtRcvInfo> docs = postamt.GetIncomingDocs(firmCode, edrpou, dept, idUser, signedId);
			_MessagesAll = docs?.Count ?? 0;
			_MessagesReceived = 0;
			if (docs == null)
				return;
			foreach (DocPostamtRcvInfo doc in docs)
			{
				if (needStop != null && needStop())
					break;
				byte[] data = postamt.ReceiveDoc(doc.DocId, idUser, signedId);
				if (data != null)
				{
					specOp.SaveIncoming(doc.DocId, SenderKind(doc.Edrpou), RcvMethod.Postamt, edrpou, dept, data);
					postamt.ConfirmDoc(doc.DocId, idUser, signedId);
				}
				_MessagesReceived++;
			}
		}

		/// <summary>The last character of the sender's code, '0' when it is not a digit, '\0' without a code.</summary>
		private static char SenderKind(string senderEdrpou)
		{
			if (string.IsNullOrEmpty(senderEdrpou))
				return '\0';
			char c = senderEdrpou[senderEdrpou.Length - 1];
			return char.IsDigit(c) ? c : '0';
		}
	}
}
