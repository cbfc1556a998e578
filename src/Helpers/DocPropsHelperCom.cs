using System;
using System.Text;
using System.Xml;
using ZvitData;
using ZvitInterface;
using ZvitInterface.Adm;
using ZvitInterface.Doc;

namespace ZvitShared.Helpers
{
	/// <summary>
	/// Common document-property texts: a document's state and action links, and the readable
	/// summary of a receipt.
	/// </summary>
	public static class DocPropsHelperCom
	{
		public delegate bool IsSubSystemAccessDelegate(SubSystems ss, SettingsType st, bool showMsg);
		public delegate bool IsSubSystemAccDelegate(SubSystems ss);

		/// <summary>
		/// The state text (also the caption) and the action links of a document that has no
		/// subsystem-specific rules. A document in the trash or of a subsystem the user may not
		/// use gets no actions.
		/// </summary>
		public static void SetDefaultActionLabels(long idOrg, long cardCode, long formCode,
			DocSendStt sendStt, DocStatus docStatus, EnableOperations enableOp, bool fromClosedDoc, bool hasAdditionalScripts,
			bool isFSSMainForm, bool allowSendWithError, bool emailable, bool inTrash, long idRepCode, int moveType, bool isDocument, bool forOpenedDoc,
			out string docStateName, out string actionsCaption, out string actionNames, SubSystems subsystem, long userId, bool demoMode,
			bool sendRepsToMain, bool rcvRepsFromChild, bool sendKvtToMain,
			IsSubSystemAccessDelegate isSubSystemAccess, IsSubSystemAccDelegate isSubSystemAcc)
		{
			docStateName = GetStateName(sendStt, docStatus);
			if (inTrash)
				docStateName += " (у кошику)";
			actionsCaption = docStateName;
			actionNames = string.Empty;
			if (inTrash || (isSubSystemAcc != null && !isSubSystemAcc(subsystem)))
				return;

			var actions = new StringBuilder();
			if (NaklFunction.IsGnauRiskAnswerDoc(formCode))
				AddAction(actions, string.Format(DocEditAction.OpenGnauRiskAnswer, cardCode));
			if (hasAdditionalScripts && !demoMode)
				AddAction(actions, DocEditAction.RunScript);
			if (isDocument && !demoMode && (isSubSystemAccess == null || isSubSystemAccess(subsystem, SettingsType.PreArchDoc, false)))
				AddAction(actions, DocEditAction.MoveDocToArchive);
			actionNames = actions.ToString();
		}

		/// <summary>
		/// The summary of a tax-service receipt (DECLAR XML): its kind, result, registration number
		/// and date, and the reasons. Empty for any other receipt.
		/// </summary>
		public static string GetDocKVTInfo(long formCode, string rawKvtText, DocSendStt opType)
		{
			XmlDocument doc = LoadXml(rawKvtText);
			XmlNode body = doc?.SelectSingleNode("/DECLAR/DECLARBODY");
			if (body == null)
				return string.Empty;
			var sb = new StringBuilder();
			sb.AppendLine(GetStateName(opType, DocStatus.NotSet));
			AppendValue(sb, "Результат", Value(body, "HRESULT"));
			AppendValue(sb, "Реєстраційний номер", Value(body, "HNUMREG"));
			string date = Value(body, "HDATE");
			if (!string.IsNullOrEmpty(date) && date.Length == 8)
				date = date.Substring(0, 2) + "." + date.Substring(2, 2) + "." + date.Substring(4);
			AppendValue(sb, "Дата", (date + " " + Value(body, "HTIME")).Trim());
			foreach (XmlNode line in body.SelectNodes("T1RXXXXG1S"))
			{
				string text = line.InnerText.Trim();
				if (text.Length > 0)
					sb.AppendLine(text);
			}
			return sb.ToString().TrimEnd();
		}

		/// <summary>
		/// The fallback summary of a receipt in XML: every filled element as "name: value", after
		/// the date of the journal operation. False when the text is not XML.
		/// </summary>
		public static bool CheckParseKvt(long formCode, string rawKvtText, out string header, DocJournalDS.CARDJOURNALOPERRow operRow)
		{
			header = string.Empty;
			XmlDocument doc = LoadXml(rawKvtText);
			if (doc?.DocumentElement == null)
				return false;
			var sb = new StringBuilder();
			if (operRow != null && !operRow.IsNull("OPERDATE"))
				sb.AppendLine("Дата: " + operRow.OPERDATE.ToString("dd.MM.yyyy HH:mm"));
			foreach (XmlNode node in doc.DocumentElement.SelectNodes("//*[not(*)]"))
			{
				string text = node.InnerText.Trim();
				if (text.Length > 0)
					sb.AppendLine(node.Name + ": " + text);
			}
			header = sb.ToString().TrimEnd();
			return header.Length > 0;
		}

		/// <summary>
		/// Splits an operation note "status|type|text" into its parts; a note without that shape is
		/// all text.
		/// </summary>
		public static void CheckParseOperNotes(string notes, out string noteStatus, out string noteType, out string noteText)
		{
			noteStatus = null;
			noteType = null;
			noteText = notes;
			if (string.IsNullOrEmpty(notes))
				return;
			string[] parts = notes.Split(new[] { '|' }, 3);
			if (parts.Length == 3)
			{
				noteStatus = parts[0].Trim();
				noteType = parts[1].Trim();
				noteText = parts[2].Trim();
			}
		}

		private static string GetStateName(DocSendStt sendStt, DocStatus docStatus)
		{
			switch (sendStt)
			{
				case DocSendStt.Sent:
					return "Відправлено";
				case DocSendStt.DPA_RECV:
				case DocSendStt.Delivered:
					return DocEditAction.DocTitleReceived;
				case DocSendStt.GOOD_RECV_FLAG:
				case DocSendStt.Accepted:
				case DocSendStt.Imported:
					return DocEditAction.DocTitleAccepted;
				case DocSendStt.BAD_RECV_FLAG:
				case DocSendStt.Reject:
					return DocEditAction.DocTitleRejected;
				case DocSendStt.ANSWER_RECV_FLAG:
					return "Отримано відповідь";
			}
			switch (docStatus)
			{
				case DocStatus.Signed:
					return "Підписано";
				case DocStatus.Error:
				case DocStatus.IncorrectData:
				case DocStatus.Checking_Failed:
					return DocEditAction.TitleError;
				case DocStatus.Blocked:
					return "Заблоковано";
				default:
					return "Не відправлено";
			}
		}

		private static XmlDocument LoadXml(string text)
		{
			if (string.IsNullOrEmpty(text) || !text.TrimStart().StartsWith("<"))
				return null;
			try
			{
				var doc = new XmlDocument();
				doc.LoadXml(text);
				return doc;
			}
			catch (XmlException)
			{
				return null;
			}
		}

		private static string Value(XmlNode parent, string name)
		{
			return parent.SelectSingleNode(name)?.InnerText.Trim() ?? string.Empty;
		}

		private static void AppendValue(StringBuilder sb, string caption, string value)
		{
			if (!string.IsNullOrEmpty(value))
				sb.AppendLine(caption + ": " + value);
		}

		private static void AddAction(StringBuilder sb, string action)
		{
			sb.Append(DocEditAction.DOT);
			sb.Append(action);
			sb.Append(DocEditAction.BR);
		}
	}
}
