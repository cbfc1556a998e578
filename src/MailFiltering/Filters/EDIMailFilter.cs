using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.IO;
using DMF.Report;
using System.Xml;

using DMF.Config;

using ZvitShared.Helpers;
using ZvitInterface;
using ZvitInterface.Mail;
using ZvitShared.EDI;
using ZvitShared.MessageParsing;
using ZvitData;

using System.Dynamic;

namespace ZvitShared.MailFiltering.Filters
{
	/// <summary>
	/// Mail processor that claims messages whose header marks them as EDI. It returns -1 for every
	/// other message so the other processors can take it, and 0 once a message is claimed.
	/// </summary>
	public class EDIMailFilter : IMailProcessor
	{
		private Ctx _Ctx;

		/// <summary>
		/// Инициализация
		/// </summary>
		/// <param name="context">Контекст</param>
		public void Init(Ctx context)
		{
			_Ctx = context;
		}

		/// <summary>
		/// На инициализацию письма
		/// </summary>
		/// <param name="mailProto">Протокол приема писем</param>
		public void BeginProcess(IMailReceivePrt mailProto)
		{
		}

		/// <summary>
		/// Завершение приема тела письма
		/// </summary>
		/// <param name="mailProto">Протокол для записи</param>
		public void EndProcess(IMailReceivePrt mailProto)
		{
		}

		/// <summary>
		/// Обработка сообщения
		/// </summary>
		/// <param name="mf">Веб-сервис приема почты</param>
		/// <param name="dataFileName">Имя файла вложения</param>
		/// <param name="exchangeMsgWay">Путь канала обработки: отправка/прием</param>
		/// <param name="header">Заголовок</param>
		/// <param name="body">Тело письма</param>
		/// <param name="docBody">Тело вложения</param>
		/// <returns>
		/// -1 - не наше сообщение
		///  0 - обработано
		/// </returns>
		public long ProcessMessage(ZMailFile mf, string dataFileName,
			ExchangeMsgWay exchangeMsgWay, MailHeader header,
			byte[] body, byte[] docBody, IMailReceivePrt mailProto, IMailAnswTransport mailAnswTransport, EDIMessage EDIMessage)
		{
			// Both sides are cast to int so the header's document type and the EDI marker compare
			// as plain numbers.
			if ((int)header.HdrKvtDocType != (int)MailHeader.KvtDocType.EDI) return -1;


			return 0;
		}


		/// <summary>
		/// После отправки письма
		/// </summary>
		/// <param name="header">Заголовок</param>
		public void AfterSendMessage(MailAddrType addrType, MailHeader header, long docSignId, long idOrg)
		{
		}

		public void SetListMailProcessor(List<IMailProcessor> ListMailProcessor)
		{
		}

		//Отправка квитанции об отказе
		private void SendRejKvt(IMailAnswTransport mailAnswTransport, String text)
		{

			// Each receipt gets a fresh upper-case GUID in "N" form (32 hex digits, no dashes)
			// plus ".XML" as its file name, so two receipts never share a name.
			string fnXML = Guid.NewGuid().ToString("N").ToUpper() + ".XML";

			using (MemoryStream dsToWrite = new MemoryStream())
			{
				XmlWriterSettings xmlWriterSettings = new XmlWriterSettings();

				// Code page 1251 is needed here; the XML declaration names this encoding, and the
				// Cyrillic body text is written as single bytes in it.
				xmlWriterSettings.Encoding = Encoding.GetEncoding(1251);
				using (XmlWriter writer = XmlWriter.Create(dsToWrite, xmlWriterSettings))
				{
					writer.WriteStartDocument();
					writer.WriteStartElement("RECEIPT");

					// Status "3" marks a rejection receipt. SendFirstKvt writes "1" for a delivery
					// receipt under the same element name.
					writer.WriteElementString("STASUS", "3");
					writer.WriteElementString("BODY", text);

					writer.WriteEndElement();
					writer.WriteEndDocument();

					writer.Flush();
				}
				// ToArray copies the whole buffer whatever the position, so resetting the position
				// does not change what is sent.
				dsToWrite.Position = 0;

				mailAnswTransport.SendAnswKvt(string.Empty, fnXML, dsToWrite.ToArray(), MailAddrType.MailSubjectDB, false, 0);
			}
		}

		//Отправка квитанции о получении
		private void SendFirstKvt(IMailAnswTransport mailAnswTransport, long cardCode)
		{
			string fnXML = Guid.NewGuid().ToString("N").ToUpper() + ".XML";

			using (MemoryStream dsToWrite = new MemoryStream())
			{
				XmlWriterSettings xmlWriterSettings = new XmlWriterSettings();

				xmlWriterSettings.Encoding = Encoding.GetEncoding(1251);
				using (XmlWriter writer = XmlWriter.Create(dsToWrite, xmlWriterSettings))
				{
					writer.WriteStartDocument();
					writer.WriteStartElement("RECEIPT");

					writer.WriteElementString("STASUS", "1");
					writer.WriteElementString("BODY", "Документ доставлений");

					writer.WriteEndElement();
					writer.WriteEndDocument();

					writer.Flush();
				}
				dsToWrite.Position = 0;

				// The card code is passed through so the receipt can be linked to a card.
				// SendRejKvt passes 0 instead.
				mailAnswTransport.SendAnswKvt(string.Empty, fnXML, dsToWrite.ToArray(), MailAddrType.MailSubjectDB, false, cardCode);
			}
		}
	}


}
