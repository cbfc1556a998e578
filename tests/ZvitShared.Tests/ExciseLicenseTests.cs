/*
 * Checks the excise licence mail filter end to end on one message. A J1403101 card is inserted
 * with status Sent, and a header is built naming that card's file and carrying ExcLic1501Flag 3.
 * The filter then processes the message. Afterwards the card is marked FNSDocBaned, and the
 * registration time and number read from the message body are stored in EXCLIC against the card.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using DMF.Config;
using DMF.Storage.SQLKeeper;
using Xunit;
using ZvitInterface;
using ZvitInterface.Mail;
using ZvitShared.Helpers;
using ZvitShared.MailFiltering.Filters;
using ZvitShared.Mechanics;

namespace ZvitShared.Tests
{
	/// <summary>
	/// The tax service's message banning an excise licence request records the registration time and number.
	/// </summary>
	public class ExciseLicenseTests : DatabaseTest
	{
		[Fact]
		public void BanOfLicenceRequestRecordsRegistration()
		{
			Ctx ctx = AddOrg("Seller");
			SQLKeeper db = Db;
			long org = ctx.FirmCode, card = db.NextId("CARD");
			// The name ends with the card code left-padded with zeros to 18 digits, so each run's
			// card gets its own name, which the header below repeats.
			string fileName = "26000012345678J1403101" + card.ToString().PadLeft(18, '0') + ".XML";
			db.Execute("INSERT INTO CARD (CODE, INTRASH, IDORG, CHARCODE, FILENAME, SENDSTT) VALUES (@p0, 0, @p1, 'J1403101', @p2, @p3)", card, org, fileName, (int)DocSendStt.Sent);
			var filter = new ExciseLicenseMailFilter();
			filter.Init(ctx);
			var header = new MailHeader();
			header.SetValue(MailHeader.HeaderKeys.FileName, fileName);
			header.SetValue(MailHeader.HeaderKeys.ExcLic1501Flag, 3);
			// HDATE is day, month, year, so 13122026 with HTIME 10:15:00 is the 13 December 2026
			// 10:15 the last assertion expects. 4711 is the number the query matches in EXNUM.
			byte[] body = Encoding.UTF8.GetBytes("<DECLAR><DECLARBODY><HDATE>13122026</HDATE><HTIME>10:15:00</HTIME><TEXT>Заявку зареєстровано. Реєстраційний номер 4711</TEXT></DECLARBODY></DECLAR>");

			// The same bytes go in as both body arguments, and the unused context arguments are
			// null or default.
			filter.ProcessMessage(null, null, default(ExchangeMsgWay), header, body, body, new MailRcvPrt(), null, null);

			Assert.Equal(DocSendStt.FNSDocBaned, ObjHelper.GetReps.GetDocSTT(card));
			Assert.Equal(new DateTime(2026, 12, 13, 10, 15, 0), db.Scalar<DateTime>("SELECT DPAREGTIME FROM EXCLIC WHERE CARDCODE = @p0 AND EXNUM = 4711", card));
		}
	}
}
