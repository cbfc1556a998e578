using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xunit;
using ZvitData;
using ZvitInterface;
using ZvitInterface.RTFDoc;
using ZvitShared.Helpers;
using ZvitShared.Mechanics;

namespace ZvitShared.Tests
{
	/// <summary>
	/// J29/J3: a signed tax invoice sent to the tax service for registration.
	/// </summary>
	public class TaxServiceSendTests : DatabaseTest
	{
		[Fact]
		public void SignedInvoiceIsMailedToTaxService()
		{
			Ctx seller = Org("seller@test");
			AddSigner(seller, "1111111111", ZFormPartSubSys.PN);
			long gov = AddTaxService(seller, out Ctx dps, out CertSk dpsKey);
			byte[] xml = Encoding.UTF8.GetBytes("<DECLAR><DECLARHEAD><TIN>" + seller.FirmEDRPOU + "</TIN><C_DOC>J12</C_DOC><C_DOC_SUB>010</C_DOC_SUB><C_DOC_VER>16</C_DOC_VER></DECLARHEAD>" +
				"<DECLARBODY><HFILL>13122026</HFILL><HNUM>17</HNUM><HNAMESEL>Seller</HNAMESEL><HNAMEBUY>Buyer</HNAMEBUY><HTINSEL>" + seller.FirmEDRPOU + "</HTINSEL><HTINBUY>87654321</HTINBUY><R04G11>1200.00</R04G11></DECLARBODY></DECLAR>");
			long card = ObjHelper.GetReps.ImportXMLDoc(seller.FirmEDRPOU + "J1201016.XML", xml, seller.FirmCode, true, false, null, seller.IdUser).pImpFilesCardCode;
			NaklMainTableItem item = ObjHelper.GetNakl.GetMainTableDataList(new List<long> { card }).Single();
			List<NaklMainTableItem> failed = null;
			var manager = new NaklManagerShared(seller);

			// What NaklManagerShared.SendNaklToDPAAction does before signing, and Signer.SignBySk past its licence check.
			RepDS.DOCSIGNRow row = manager.ToSignReestrNaklAction(new List<NaklMainTableItem> { item }, false, NaklSendOption.Gov, true, false, new SendProto(), ref failed,
				true, seller.SignerChecker, 1, false, EndDocAction.Nothing).Values.Single()[0];
			CertSk key = seller.KeysCache.Get(DocSignState.Director);
			Assert.Equal(0, SignHelper.MakeSignWithTSP(seller, ObjHelper.GetReps.GetDocumentSigningBlob(null, (long)row.CODE), out byte[] signed, key.Sk, null, key.Cert, "pwd", false,
				ZFormPart.None, false, false, seller.FirmCode, SubSystems.RepNaklFK));
			row.SIGNFILE = signed;
			DocSignHelper.SaveDocSignRow(row, new DoneSignInfo(key, DocSignState.Director), 1, seller.UserLogin, false, true, true, true);
			// What its private SendGovSignedNakl then does.
			var recipient = new Mailer.SendRecipient((long)row.CODE, "") { AddrBookId = gov, fileName = row.FILENAME };
			Mailer.SendResult sent = new Mailer(seller).Send(new SendParams(new Mailer.SendRecipientList { recipient }, MailAddrType.TaxNet) { HideMsgBoxes = true, HideResultSendMsgBox = true })[(long)row.CODE];
			manager.ProcessSendGOVResult(new SendProto(), sent, item.PERTYPE, item.PERDATE, item.CHARCODE, card, item.DocName, true, null, null, recipient.ErrorMessage, item.IgnoreRoute, null);

			Assert.Equal(Mailer.SendResult.SendOk, sent);
			Assert.Equal(signed, ReceiveSigned(dps, dpsKey, out _, out _));
			Assert.Equal((int)NaklStatus.DPASended, Db.Scalar<int>("SELECT SENDSTT FROM NAKL WHERE CARDCODE = @p0", card));
			Assert.Equal(new[] { (int)DocSendStt.SendPostTo, (int)DocSendStt.SendPostTo, (int)MailAddrType.DPGroup, 1 }, Db.Select("SELECT (SELECT OPERTYPE FROM CARDJOURNALOPER WHERE CARDCODE = C.CODE ORDER BY CODE DESC LIMIT 1), " +
				"SENDSTT, SNDLASTADRTYPE, (SELECT COUNT(*) FROM DFINPROC WHERE CARDCODE = C.CODE) FROM CARD C WHERE CODE = @p0", card).Rows[0].ItemArray.Select(Convert.ToInt32));
		}
	}
}
