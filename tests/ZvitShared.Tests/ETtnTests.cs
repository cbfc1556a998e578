using System;
using System.IO;
using System.Linq;
using System.Text;
using DMF.Config;
using DMF.Storage.SQLKeeper;
using Xunit;
using ZvitInterface;
using ZvitInterface.ETtn;
using ZvitShared.ETtn;
using ZvitShared.Helpers;
using ZvitShared.Mechanics;

namespace ZvitShared.Tests
{
	/// <summary>
	/// J37: an e-TTN the central database lists for the organisation is received once into a card of the object.
	/// </summary>
	public class ETtnTests : IDisposable
	{
		private readonly string _Dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

		public ETtnTests()
		{
			CurrentConfig.LoadConfig(AppConfig.IFacesConfigFile);
			DMFEnvironment.CurrEnvironment["app_data"] = _Dir;
			DMFEnvironment.CurrEnvironment["ettn_server"] = Directory.CreateDirectory(Path.Combine(_Dir, "cdb")).FullName;
			IStartupConnect connect = DMFEnvironment.GetObject<IStartupConnect>();
			connect.Connect(connect.Connections.First());
		}

		public void Dispose()
		{
			Directory.Delete(_Dir, true);
		}

		[Fact]
		public void WaybillListedByTheCentralDatabaseIsReceivedOnce()
		{
			var db = new SQLKeeper(SQLKeeper.ConfiguredConnection);
			long org = db.NextId("ORG"), user = db.NextId("USERS");
			string edrpou = new Random().Next(10000000, 99999999).ToString();
			db.Execute("INSERT INTO ORG (CODE, EDRPOU, NAME, JUR) VALUES (@p0, @p1, 'Carrier', 1)", org, edrpou);
			db.Execute("INSERT INTO USERS (CODE, NAME) VALUES (@p0, 'operator')", (int)user);
			Ctx ctx = CtxDetached.GetInstance(org, user, false, false, false, true, false, false, null);
			Hosts.ETtnServer.Publish(77, Encoding.UTF8.GetBytes("<DECLAR><DECLARHEAD><TIN>11223344</TIN><C_DOC>T01</C_DOC><C_DOC_SUB>001</C_DOC_SUB><C_DOC_VER>1</C_DOC_VER>" +
				"<C_DOC_CNT>15</C_DOC_CNT></DECLARHEAD><DECLARBODY/><SIGN_ENVELOPE STATE=\"ORIGINATOR_SIGNED\"/></DECLAR>"), edrpou);

			var receiver = new ETtnReceiver(ctx, org, edrpou, user);
			EttnXchgHeader.MakeRcvDocHeader(edrpou, out byte[] id, out byte[] hd);
			Assert.True(receiver.Receive(id, hd, new MailRcvPrt()).Result);
			Assert.True(receiver.Receive(id, hd, new MailRcvPrt()).Result);

			long card = DMFEnvironment.GetObject<IETtn>().GetExistsCardCode(org, 77).Value;
			Assert.Equal(new object[] { "15", 1 }, new object[] { ObjHelper.GetReps.GetCardFieldsData(card, "DOCNUM")["DOCNUM"],
				db.Scalar<int>("SELECT COUNT(*) FROM CARDJOURNALOPER WHERE CARDCODE = @p0 AND OPERTYPE = @p1", card, (int)DocSendStt.NotSignedByDriver) });
		}
	}
}
