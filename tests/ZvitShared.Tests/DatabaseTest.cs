using System;
using System.Text;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DMF.Config;
using DMF.Storage.SQLKeeper;
using Hosts;
using ZvitInterface;
using ZvitInterface.UniCrypt;
using ZvitShared.AutomaticProcessing;
using ZvitShared.AutomaticProcessing.Processors;
using DMF.Document;
using ZvitInterface.RTFDoc;
using ZvitShared.Helpers;
using ZvitInterface.Mail;
using ZvitShared.Mechanics;
using ZvitShared.MailFiltering;

namespace ZvitShared.Tests
{
	/// <summary>
	/// A test on the configured database, with a temporary data folder (Dir) removed afterwards.
	/// </summary>
	public abstract class DatabaseTest : IDisposable
	{
		protected readonly string Dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
		protected readonly SQLKeeper Db;

		protected DatabaseTest()
		{
			Directory.CreateDirectory(Dir);
			CurrentConfig.LoadConfig(AppConfig.IFacesConfigFile);
			DMFEnvironment.CurrEnvironment["app_data"] = Dir;
			IStartupConnect connect = DMFEnvironment.GetObject<IStartupConnect>();
			connect.Connect(connect.Connections.First());
			Db = new SQLKeeper(SQLKeeper.ConfiguredConnection);
		}

		public virtual void Dispose()
		{
			Directory.Delete(Dir, true);
		}

		/// <summary>An organisation (a random EDRPOU unless given) and its user, as the desktop program registers them.</summary>
		protected Ctx AddOrg(string name, string edrpou = null)
		{
			long org = Db.NextId("ORG"), user = Db.NextId("USERS");
			Db.Execute("INSERT INTO ORG (CODE, EDRPOU, NAME, JUR) VALUES (@p0, @p1, @p2, 1)", org, edrpou ?? new Random().Next(10000000, 99999999).ToString(), name);
			Db.Execute("INSERT INTO USERS (CODE, NAME) VALUES (@p0, 'operator')", (int)user);
			return CtxDetached.GetInstance(org, user, false, false, false, true, false, false, null);
		}

		/// <summary>Runs the organisation's automatic-processing item once, as the factory loads it, with the given settings; gives its log.</summary>
		protected List<string> RunItem(Ctx ctx, LogEnum name, Dictionary<string, object> settings)
		{
			IAutoProcItem item = new AutoProcItemListFactory(ctx).CreateImportSendNaklAutoItems(SubSystems.Other).First(i => i.LogEnumName == name);
			item.Settings.Properties = settings;
			var log = new List<string>();
			item.LoggerEvent += (s, e) => log.Add(e.Text);
			item.Run(s => false, (s, docs) => { });
			return log;
		}

		/// <summary>A template of the form code with one text field per name.</summary>
		protected void AddTemplate(string charCode, params string[] fields)
		{
			Db.Execute("INSERT INTO RDTEMPLATE (CODE, CHARCODE, NAME, RTFDOC) VALUES (@p0, @p1, @p1, @p2)", Db.NextId("RDTEMPLATE"), charCode, System.Text.Encoding.UTF8.GetBytes(
				"<RTFDOCUMENT NAME=\"" + charCode + "\" CHARCODE=\"" + charCode + "\"><CLASS>" + string.Concat(fields.Select((f, i) => "<PROP NAME=\"" + f + "\" TYPE=\"String\" INDEX=\"" + (i + 1) + "\"/>")) + "</CLASS></RTFDOCUMENT>"));
		}

		/// <summary>An organisation and its user, with its mailbox when given.</summary>
		protected Ctx Org(string email = null)
		{
			Ctx ctx = AddOrg("Org");
			if (email != null)
				Db.Execute("INSERT INTO MAILSERVERS (CODE, IDORG, EMAIL) VALUES (@p0, @p1, @p2)", Db.NextId("MAILSERVERS"), ctx.FirmCode, email);
			return ctx;
		}

		/// <summary>The program's reply transport, writing replies to the exchange folder Dir/out.</summary>
		protected IMailAnswTransport Transport(Ctx ctx) => new MailAnswTransport(ctx, ObjHelper.GetIMail, SpecOpUse.NoUseMail, null, null, null, default(TTransHd), false,
			null, null, MailXchgMode.ExchgFolder, Path.Combine(Dir, "out"), null, null, null, null, true, null);

		/// <summary>The caption (<paramref name="state"/>) or the actions of the outgoing card's tab, as PossibleActionsPreparer fills them.</summary>
		protected static string Tab(Ctx ctx, long card, bool state = false)
		{
			string text = null;
			using (ZDocumentImplData doc = ObjHelper.GetReps.OpenDocument(card))
				PossibleActionsPreparer.FillTabAction(ctx, doc, RTFDocRoute.Out, null, false, true, (caption, actions) => text = state ? caption : actions);
			return text;
		}

		/// <summary>A card of the organisation sent under the file name.</summary>
		protected long AddSentCard(Ctx ctx, string charCode, string fileName)
		{
			long card = Db.NextId("CARD");
			Db.Execute("INSERT INTO CARD (CODE, INTRASH, IDORG, CHARCODE) VALUES (@p0, 0, @p1, @p2)", card, ctx.FirmCode, charCode);
			ObjHelper.GetReps.AddCardJournalOperWithSendStt(card, fileName, OperFileType.MailFile, DocSendStt.Sent, null, null);
			return card;
		}

		/// <summary>The special operator's server (its folder Dir/sdo) at the address sdo.test, its number 40000001.</summary>
		protected void UseSpecOpServer()
		{
			DMFEnvironment.CurrEnvironment["sdo_server"] = Directory.CreateDirectory(Path.Combine(Dir, "sdo")).FullName;
			DMFEnvironment.CurrEnvironment["SDOAddr"] = "sdo.test";
			DMFEnvironment.CurrEnvironment["SDOCertInn"] = "40000001";
		}

		/// <summary>The organisation's director's (or the given level's) signing key (DRFO given), registered as its certificate and put in the context's keys cache.</summary>
		protected CertSk AddSigningKey(Ctx ctx, string drfo, DocSignState level = DocSignState.Director)
		{
			byte[] sk = UCCert.CreateKey("pwd");
			var subject = new UCCert { Name = "Director", EDRPOU = ctx.FirmEDRPOU, DRFO = drfo };
			byte[] cert = CertificateAuthority.Issue(subject, sk, "pwd");
			Db.Execute("INSERT INTO CERTIF (CODE, SERIAL, EDRPOU, DRFO, SIGNLEVEL, CERTDATA, FORSIGN, FORCRYPT, IDORG, DTFROM, DTEND) VALUES (@p0, @p1, @p2, @p3, @p8, @p4, 1, 1, @p5, @p6, @p7)",
				Db.NextId("CERTIF"), subject.Serial, ctx.FirmEDRPOU, drfo, cert, ctx.FirmCode, DateTime.Today.AddYears(-1), DateTime.Today.AddYears(1), (int)level);
			var key = new CertSk(ObjHelper.GetCert.GetCertBySerial(subject.Serial, CertAppointment.Sign)[0], sk, "pwd");
			ctx.KeysCache.Put(key);
			return key;
		}

		/// <summary>The organisation's director (AddSigningKey) as the one signer of the subsystems' documents.</summary>
		protected void AddSigner(Ctx ctx, string drfo, params ZFormPartSubSys[] subSystems)
		{
			AddSigningKey(ctx, drfo);
			foreach (ZFormPartSubSys subSys in subSystems)
				Db.Execute("INSERT INTO SIGNSETTINGS (CODE, IDORG, SUBSYS, ROUTE, POS, SIGNSTATE, SIGNERS) VALUES (@p0, @p1, @p2, 0, 0, @p3, @p4)",
					Db.NextId("SIGNSETTINGS"), ctx.FirmCode, (int)subSys, (int)DocSignState.Director, drfo);
		}

		/// <summary>The partner's entry, with its mailbox, in the organisation's address book of counterparties.</summary>
		protected void AddPartnerAddress(Ctx ctx, Ctx partner, string email)
		{
			Db.Execute("INSERT INTO ADDRBOOK (RCVPARENT, CERTSERIAL, RCVEMAIL, RCVNAME, RCVORG, RCVTYPE, USESPECOP) VALUES (@p0, @p0, @p1, 'Partner', @p2, @p3, 0)",
				partner.FirmEDRPOU, email, ctx.FirmCode, (short)MailAddrType.Contragent);
		}

		/// <summary>The tax service (an organisation with the mailbox dps@test, its key's certificate registered as the government's) in the organisation's address book,
		/// and the organisation's mail servers set; gives the entry's code.</summary>
		protected long AddTaxService(Ctx ctx, out Ctx dps, out CertSk key)
		{
			Db.Execute("UPDATE MAILSERVERS SET POP3_SERVER = 'pop', SMTP_SERVER = 'smtp' WHERE IDORG = @p0", ctx.FirmCode);
			dps = Org("dps@test");
			key = Key(dps.FirmEDRPOU);
			Db.Execute("INSERT INTO CERTIF (CODE, SERIAL, EDRPOU, CERTDATA, FORCRYPT, ISGOV) VALUES (@p0, @p1, @p2, @p3, 1, 1)", Db.NextId("CERTIF"), key.Serial, dps.FirmEDRPOU, key.Cert);
			long code = Db.NextId("ADDRBOOK");
			Db.Execute("INSERT INTO ADDRBOOK (CODE, RCVORG, RCVTYPE, RCVPARENT, CERTSERIAL, RCVEMAIL, RCVNAME, USESPECOP) VALUES (@p0, @p1, @p2, @p3, @p3, 'dps@test', 'DPS', 0)",
				code, ctx.FirmCode, (short)MailAddrType.DPGroup, dps.FirmEDRPOU);
			return code;
		}

		/// <summary>The one mail in the organisation's mailbox, decrypted with its key and its block's signature checked; gives the signed data.</summary>
		protected static byte[] ReceiveSigned(Ctx ctx, CertSk key, out ZMailFile file, out string from)
		{
			IZMail mail = DMFEnvironment.GetObject<IZMail>();
			file = mail.ReceiveEMail(ctx.FirmCode, null, RcvMethod.Popi3, ctx.IdUser).Single();
			from = null;
			byte[] block = null;
			Xunit.Assert.Equal(0, UniCryptWrapper.CryptDecrypt(mail.GetMailMessage(file, ctx.FirmEDRPOU, ctx.FirmDept, ref from), ref block, key.Cert, key.Sk, "pwd", null));
			Xunit.Assert.True(new MailHeader().ParseBlock(block, out byte[] signed));
			Xunit.Assert.Equal(0, UniCryptWrapper.SignCheckValid(signed, out byte[] data, out _, out _));
			return data;
		}

		/// <summary>The one block in the organisation's special-operator queue, received with its key; gives its transport header.</summary>
		protected static TTransHd ReceiveSpecOp(Ctx ctx, CertSk key)
		{
			new Services.SpecOpLikeHandler(ctx).Receive2(new Services.SpecOpRcvParams { SpecOp = DMFEnvironment.GetObject<ISpecOp>(), OrgCertSk = key }, RcvMethod.SpecOp);
			IZMail mail = DMFEnvironment.GetObject<IZMail>();
			string from = null;
			var hd = new TTransHd();
			Xunit.Assert.True(hd.ParseBlock(mail.GetMailMessage(mail.GetMailMessages(RcvMethod.SpecOp, ctx.FirmEDRPOU, null).Single(), ctx.FirmEDRPOU, null, ref from), out _));
			return hd;
		}

		/// <summary>A key of the organisation issued by the certificate authority (password "pwd").</summary>
		protected static CertSk Key(string edrpou)
		{
			byte[] sk = UCCert.CreateKey("pwd");
			return CertSk.CreateAsCryptKey(CertificateAuthority.Issue(new UCCert { Name = "Director " + edrpou, EDRPOU = edrpou }, sk, "pwd"), sk, null, "pwd");
		}

		/// <summary>Tax invoices of the seller (TIN given) with the numbers given, written to Dir as ORGEDRPOU_i.xml and imported as the import job does.</summary>
		protected List<Mechanics.ImportingFile> ImportInvoices(Ctx ctx, string tin, params string[] numbers)
		{
			return new Mechanics.Import(new BackgroundImpParams(ctx) { CheckForDuplNakl = true }).DoImport(InvoiceFiles(ctx, tin, numbers));
		}

		/// <summary>Tax invoices of the seller (TIN given) with the numbers given, written to Dir as ORGEDRPOU_i.xml.</summary>
		protected List<string> InvoiceFiles(Ctx ctx, string tin, params string[] numbers)
		{
			return numbers.Select((num, i) =>
			{
				string file = Path.Combine(Dir, ctx.FirmEDRPOU + "_" + i + ".xml");
				File.WriteAllText(file, "<?xml version=\"1.0\" encoding=\"utf-8\"?><DECLAR><DECLARHEAD><TIN>" + tin +
					"</TIN><C_DOC>J12</C_DOC><C_DOC_SUB>010</C_DOC_SUB><C_DOC_VER>10</C_DOC_VER><PERIOD_MONTH>3</PERIOD_MONTH>" +
					"<PERIOD_TYPE>1</PERIOD_TYPE><PERIOD_YEAR>2024</PERIOD_YEAR></DECLARHEAD><DECLARBODY><HFILL>15032024</HFILL><HNUM>" + num +
					"</HNUM><HNAMEBUY>Buyer</HNAMEBUY><HTINSEL>" + tin + "</HTINSEL><HTINBUY>87654321</HTINBUY></DECLARBODY></DECLAR>");
				return file;
			}).ToList();
		}

		/// <summary>A primary document of the organisation with its field SUM, dated today, with the counterparty 12345678.</summary>
		protected static long Card(SQLKeeper db, long org, string charCode, RTFDocRoute route, string sum)
		{
			RTFDocument doc = RTFDocument.FromBinaryRTFString("<RTFDOCUMENT NAME=\"Act\" CHARCODE=\"" + charCode + "\"><CLASS><PROP NAME=\"SUM\" TYPE=\"String\" INDEX=\"1\"/></CLASS>" +
				"<RTF><![CDATA[{\\rtf1 Sum {\\field{\\*\\fldinst TXFIELD }{\\fldrslt [SUM]}}\\par}]]></RTF></RTFDOCUMENT>");
			doc.SetValue("SUM", sum);
			long card = db.NextId("CARD");
			db.Execute("INSERT INTO CARD (CODE, FLAGS, INTRASH, IDORG, CHARCODE, FORMNAME, DOCDATA, PEDRPOU, DOCNUM, DOCDATE, CREATEDATE, MODDATE, PERDATE, PERTYPE) VALUES (@p0, 0, 0, @p1, @p2, 'Act', @p3, '12345678', '1', @p4, @p4, @p4, @p4, -1)",
				card, org, charCode, Encoding.UTF8.GetBytes(doc.ToBinaryString()), DateTime.Today);
			db.Execute("INSERT INTO RDCARD (CODE, CARDCODE, CHARCODE, SDOCTYPE, ROUTE, PEDRPOU, DOCDATE, NUM) VALUES (@p0, @p0, @p1, 1, @p2, '12345678', @p3, '1')", card, charCode, (int)route, DateTime.Today);
			return card;
		}
	}
}
