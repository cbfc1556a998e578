/*
 * Feeds FinKvtParseHelper.ParseFinKvt the tax service's receipts, either J14 XML built by Receipt
 * or plain text in code page 1251. It checks the status, registration date and number written to
 * the packet and the reason written to the receipt data.
 */
using System;
using System.Text;
using Xunit;
using ZvitInterface;
using ZvitShared.Mechanics;

namespace ZvitShared.Tests
{
	/// <summary>
	/// The tax service's receipts on tax invoices.
	/// </summary>
	public class FinKvtParseHelperTests
	{
		/// <summary>
		/// Wraps a body in a J14 declaration whose C_DOC_SUB carries the receipt subtype, which the
		/// tests vary between 057 and 124.
		/// </summary>
		private static byte[] Receipt(string sub, string body) => Encoding.UTF8.GetBytes(
			"<?xml version=\"1.0\" encoding=\"utf-8\"?><DECLAR><DECLARHEAD><C_DOC>J14</C_DOC><C_DOC_SUB>" + sub +
			"</C_DOC_SUB></DECLARHEAD><DECLARBODY>" + body + "</DECLARBODY></DECLAR>");

		[Fact]
		public void AcceptedReceiptGivesRegistration()
		{
			var packet = new NaklPacketData();
			var kvt = new NaklKvtData();
			// HDATE 05032012 reads as day, month, year, so with HTIME 14:30:00 it gives 5 March
			// 2012 14:30. HNUMREG becomes the registration number.
			FinKvtParseHelper.ParseFinKvt(Receipt("057",
				"<HDATE>05032012</HDATE><HTIME>14:30:00</HTIME><HNUMREG>9012345</HNUMREG><M0100>1</M0100>"), packet, kvt, "WIN");

			Assert.Equal(DocSendStt.GOOD_RECV_FLAG, packet.Status);
			Assert.Equal(new DateTime(2012, 3, 5, 14, 30, 0), packet.DocRegDate);
			Assert.Equal("9012345", packet.DocRegNum);
		}

		[Fact]
		public void RejectedReceiptKeepsReasonWithoutCertificateLines()
		{
			var packet = new NaklPacketData();
			var kvt = new NaklKvtData();
			// The ROWNUM 1 line starting with "Сертифікат:" is left out of the reason. Only the
			// second line is kept, ended by Environment.NewLine, and it also sets
			// HasRegCancelMessage.
			FinKvtParseHelper.ParseFinKvt(Receipt("124",
				"<M0100>1</M0100><M0200>1</M0200><T1RXXXXG1S ROWNUM=\"1\">Сертифікат: 123</T1RXXXXG1S>" +
				"<T1RXXXXG1S ROWNUM=\"2\">Реєстрацію податкової накладної скасовано</T1RXXXXG1S>"), packet, kvt, "WIN");

			Assert.Equal(DocSendStt.BAD_RECV_FLAG, packet.Status);
			Assert.Equal("Реєстрацію податкової накладної скасовано" + Environment.NewLine, kvt.Reason);
			Assert.True(packet.HasRegCancelMessage);
		}

		[Fact]
		public void TextReceiptReasonIsCutBetweenPrefixAndSender()
		{
			var packet = new NaklPacketData();
			var kvt = new NaklKvtData();
			// Without XML the reason is the text between the "Виявлені помилки:" line and the
			// "Відправник:" line, and the status stays NULL.
			byte[] body = Encoding.GetEncoding(1251).GetBytes("Квитанція\r\nВиявлені помилки:\r\nНевірний ІПН\r\nВідправник: ДПС");
			FinKvtParseHelper.ParseFinKvt(body, packet, kvt, "WIN");

			Assert.Equal(DocSendStt.NULL, packet.Status);
			Assert.Equal("Невірний ІПН\r\n", kvt.Reason);
		}
	}
}
