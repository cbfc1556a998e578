/*
 * Tests who may see and do what on documents: subsystem access derived from a user's roles, and
 * the action texts offered for cards and invoices as they move through signing. Each test starts
 * from a fresh organisation and inserts its role, signing-order (SIGNSETTINGS), template and key
 * rows directly. Documents are signed through DocSignHelper.SaveDocSignRow or SignHelper, and the
 * offered actions are then read back with Tab or PossibleActionsPreparer. The subsystem-access
 * cache is reset in the constructor, in Dispose and between phases of a test, so each answer
 * reflects the rows present at that moment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DMF.Config;
using Xunit;
using ZvitInterface.RTFDoc;
using ZvitInterface;
using ZvitInterface.Adm;
using ZvitInterface.Doc;
using ZvitShared.Helpers;
using ZvitShared.Mechanics;
using ZvitShared.Resource;
using DMF.Document;
using ZvitData;
using ZvitInterface.UniCrypt;
using ZvitDocFlowInterface.Rst;

namespace ZvitShared.Tests
{
	/// <summary>
	/// A user's access to subsystems comes from the roles the user has in the organisation.
	/// </summary>
	public class AccessTests : DatabaseTest
	{
		/// <summary>
		/// Created anew for each test, because xUnit builds a new instance of the class per test.
		/// </summary>
		private readonly Ctx _Ctx;

		public AccessTests()
		{
			_Ctx = AddOrg("Org");
			// Clears access answers left over from an earlier test.
			SubSystemAccessShared.ResetCache();
		}

		public override void Dispose()
		{
			SubSystemAccessShared.ResetCache();
			base.Dispose();
		}

		[Fact]
		public void RoleOpensItsSubsystemsAndRestrictsItsSettings()
		{
			// With no role rows for the user, AUTO_QTY is open.
			Assert.True(SubSystemAccessShared.IsAccess(_Ctx, SubSystems.AUTO_QTY));
			// Reset so the answers below are computed from the role rows about to be inserted.
			SubSystemAccessShared.ResetCache();

			long role = Db.NextId("ROLES");
			Db.Execute("INSERT INTO ROLES (CODE, NAME) VALUES (@p0, 'acts')", role);
			Db.Execute("INSERT INTO USERROLES (IDUSER, IDORG, IDROLE) VALUES (@p0, @p1, @p2)", _Ctx.IdUser, _Ctx.FirmCode, role);
			Db.Execute("INSERT INTO ROLESUBSYS (IDROLE, SUBSYS) VALUES (@p0, @p1)", role, (long)SubSystems.AUTO_ACT);
			Db.Execute("INSERT INTO ROLESUBSYSSETT (IDROLE, SUBSYS, SETTTYPE) VALUES (@p0, @p1, @p2)", role, (long)SubSystems.AUTO_ACT, (int)SettingsType.SendOut);

			// Once the user holds a role, only that role's subsystems open: AUTO_ACT yes, AUTO_QTY
			// no.
			Assert.True(SubSystemAccessShared.IsAccess(_Ctx, SubSystems.AUTO_ACT));
			Assert.False(SubSystemAccessShared.IsAccess(_Ctx, SubSystems.AUTO_QTY));
			// The ROLESUBSYSSETT row lists SendOut for AUTO_ACT, so SendOut is denied while
			// ViewIn, not listed, stays allowed.
			Assert.False(SubSystemAccessShared.IsAccess(_Ctx, SubSystems.AUTO_ACT, SettingsType.SendOut, false));
			Assert.True(SubSystemAccessShared.IsAccess(_Ctx, SubSystems.AUTO_ACT, SettingsType.ViewIn, false));
		}

		[Fact]
		public void SignedCardsActionsAreListed()
		{
			long card = Card(Db, _Ctx.FirmCode, "ACT", RTFDocRoute.Out, "1");
			AddTemplate("ACT", "SUM");
			SignQueue(DocSignState.Director);
			CertSk key = AddSigningKey(_Ctx, "1234567890");
			RepDS.DOCSIGNRow row = ObjHelper.GetReps.SetDocumentToSigningReestr(card, new byte[] { 1 }, "act.xml", true)[0];
			// The sixth argument is true only when this signature completes the queue; here the
			// queue has just the director.
			DocSignHelper.SaveDocSignRow(row, new DoneSignInfo(key, DocSignState.Director), 1, "operator", false, true, true, true);

			Assert.False(string.IsNullOrEmpty(Tab(_Ctx, card, true)));
		}

		[Fact]
		public void CardSignedByItsFirstSignerWaitsForTheNextSigner()
		{
			long card = Card(Db, _Ctx.FirmCode, "ACT", RTFDocRoute.Out, "1");
			AddTemplate("ACT", "SUM");
			SignQueue(DocSignState.Director, DocSignState.Accountant);
			CertSk key = AddSigningKey(_Ctx, "1234567890");
			RepDS.DOCSIGNRow row = ObjHelper.GetReps.SetDocumentToSigningReestr(card, new byte[] { 1 }, "act.xml", true)[0];
			// The sixth argument is false because the accountant still follows in the queue.
			DocSignHelper.SaveDocSignRow(row, new DoneSignInfo(key, DocSignState.Director), 1, "operator", false, false, true, true);

			Assert.Contains(DocResource.TitleForBuhSign, Tab(_Ctx, card, true));
		}

		/// <summary>
		/// A two-signer invoice awaiting signatures after the tax service rejected it offers its accountant's signature and "Додати підпис"
		/// while the accountant has not signed, neither once both have; an act signed by both and registered for signing anew waits for its director.
		/// </summary>
		[Fact]
		public void SigningPositionFollowsTheSigningRows()
		{
			long invoice = ImportInvoices(_Ctx, _Ctx.FirmEDRPOU, "31")[0].ImpItems[0].pImpFilesCardCode, act = Card(Db, _Ctx.FirmCode, "ACT", RTFDocRoute.Out, "1");
			AddTemplate("ACT", "SUM");
			// The invoice is signed under the PN queue; the act uses the card queue set next.
			SignQueue(ZFormPartSubSys.PN, DocSignState.Director, DocSignState.Accountant);
			SignQueue(DocSignState.Director, DocSignState.Accountant);
			CertSk key = AddSigningKey(_Ctx, "1234567890");
			// The invoice is put on the GovOnly route and marked rejected, giving the
			// awaiting-signatures case.
			DMFEnvironment.GetObject<IDFDocs>().DirectAddToInProc(new[] { invoice }, _Ctx.FirmCode, (int)RTFDocRoute.GovOnly, 0);
			ObjHelper.GetNakl.SetNaklSendStatus(invoice, NaklStatus.GovRejected, NaklStatus.GovRejected);
			// Signer 1 signs as director, signer 2 as accountant; only the second completes the
			// queue.
			void Sign(RepDS.DOCSIGNRow row, int signNum) => DocSignHelper.SaveDocSignRow(row, new DoneSignInfo(key, signNum == 1 ? DocSignState.Director : DocSignState.Accountant),
				signNum, "operator", false, signNum == 2, true, true);
			void Register()
			{
				using (ZDocumentImplData doc = ObjHelper.GetReps.OpenDocument(act))
					RtfDocManagerShared.SetDocumentsToSigningReestr(_Ctx.FirmCode, doc, true, false);
			}

			RepDS.DOCSIGNRow invoiceRow = ObjHelper.GetReps.SetDocumentToSigningReestr(invoice, new byte[] { 1 }, "invoice.xml", true)[0];
			foreach (int signNum in new[] { 1, 2 })
			{
				Sign(invoiceRow, signNum);
				// Reset to Unsigned after each signature so the actions are read for a document
				// still awaiting signatures.
				ObjHelper.GetReps.SaveDocSTT(invoice, (int)DocSendStt.Unsigned);
				// After the director both actions are offered; after the accountant neither is.
				Assert.Equal(new[] { signNum == 1, signNum == 1 }, new[] { Tab(_Ctx, invoice).Contains(NaklResource.ActForBuhSign), Tab(_Ctx, invoice).Contains(NaklResource.ActSignAddAnybody) });
			}
			// The first registration creates the act's signing row read next.
			Register();
			RepDS.DOCSIGNRow actRow = ObjHelper.GetReps.GetDocumentSigningData(act)[0];
			Sign(actRow, 1);
			Sign(actRow, 2);
			// Registering the fully signed act again puts it back in the queue.
			Register();
			Assert.Contains(DocResource.TitleForDirSign, Tab(_Ctx, act, true));
		}

		/// <summary>
		/// A freshly imported invoice reads "Імпортовано"; registered for signing and signed by its form's signers (PN: director, then accountant)
		/// as the signer signs, it offers "Підписати" while the accountant's signature is missing and its after-signing actions once both are made.
		/// </summary>
		[Fact]
		public void ImportedInvoiceIsSignedByItsFormsSigners()
		{
			long invoice = ImportInvoices(_Ctx, _Ctx.FirmEDRPOU, "32")[0].ImpItems[0].pImpFilesCardCode;
			SignQueue(ZFormPartSubSys.PN, DocSignState.Director, DocSignState.Accountant);
			CertSk[] keys = { AddSigningKey(_Ctx, "1234567890"), AddSigningKey(_Ctx, "0987654321", DocSignState.Accountant) };
			DMFEnvironment.GetObject<IDFDocs>().DirectAddToInProc(new[] { invoice }, _Ctx.FirmCode, (int)RTFDocRoute.GovOnly, 0);

			Assert.Contains(NaklResource.ActImported1, Tab(_Ctx, invoice, true));
			List<NaklMainTableItem> failed = null;
			// Registering the invoice for signing yields one signing row, taken from the single
			// dictionary value.
			RepDS.DOCSIGNRow row = new NaklManagerShared(_Ctx).ToSignReestrNaklAction(ObjHelper.GetNakl.GetMainTableDataList(new List<long> { invoice }), false, NaklSendOption.Gov, true, false,
				new SendProto(), ref failed, true, _Ctx.SignerChecker, 1, false, EndDocAction.Nothing).Values.Single()[0];
			foreach (int signNum in new[] { 1, 2 })
			{
				// What Signer.SignBySk does past its licence check.
				Assert.Equal(0, SignHelper.MakeSignWithTSP(_Ctx, signNum == 1 ? ObjHelper.GetReps.GetDocumentSigningBlob(null, (long)row.CODE) : row.SIGNFILE, out byte[] signed,
					keys[signNum - 1].Sk, null, keys[signNum - 1].Cert, "pwd", false, ZFormPart.None, false, false, _Ctx.FirmCode, SubSystems.RepNaklFK));
				row.SIGNFILE = signed;
				DocSignHelper.SaveDocSignRow(row, new DoneSignInfo(keys[signNum - 1], signNum == 1 ? DocSignState.Director : DocSignState.Accountant), signNum, _Ctx.UserLogin, false, signNum == 2, true, true);
				// "Sign" is offered after the first signature only, and the signed action after
				// the second only.
				Assert.Equal(new[] { signNum == 1, signNum == 2 }, new[] { Tab(_Ctx, invoice).Contains(DocEditAction.Sign), Tab(_Ctx, invoice).Contains(DocEditAction.DOT + NaklResource.ActSigned3) });
			}
		}

		/// <summary>The organisation's signers of the cards' (primary documents') subsystem, in order.</summary>
		private void SignQueue(params DocSignState[] signers) => SignQueue(((SDoc)1).GetFormPartForSDocType(), signers);

		/// <summary>The organisation's signers of the subsystem, in order.</summary>
		private void SignQueue(ZFormPartSubSys subSys, params DocSignState[] signers)
		{
			// Positions follow the argument order, e.g. (Director, Accountant) stores POS 0 and 1
			// on route 0.
			for (int i = 0; i < signers.Length; i++)
				Db.Execute("INSERT INTO SIGNSETTINGS (CODE, IDORG, SUBSYS, ROUTE, POS, SIGNSTATE) VALUES (@p0, @p1, @p2, 0, @p3, @p4)",
					Db.NextId("SIGNSETTINGS"), _Ctx.FirmCode, (int)subSys, i, (int)signers[i]);
		}

		[Fact]
		public void EducationalDocumentOffersAnAnswerUntilTheSystemMarksItDocumentation()
		{
			long card = Card(Db, _Ctx.FirmCode, "SEVOVV", RTFDocRoute.In, "1");
			AddTemplate("SEVOVV", "SUM");
			// Reopens the document on each call so every result reflects the files present at that
			// moment.
			string Actions()
			{
				string caption = "", actions = "";
				using (ZDocumentImplData doc = ObjHelper.GetReps.OpenDocument(card))
					PossibleActionsPreparer.UpdateMenuStatus(_Ctx, DocSendStt.ReceivedForApproval, DocStatus.NotSet, new List<SignInfo>(), RTFDocRoute.In, ref caption, ref actions, false, false, false, false, doc);
				return actions;
			}

			Assert.Contains(DocResource.CreateAnswerSev, Actions());
			// A file named by the card code holding "Documentation" in the purpose folder makes
			// the card a documentation one.
			Directory.CreateDirectory(Path.Combine(Dir, "SevOvv", "purpose"));
			File.WriteAllText(Path.Combine(Dir, "SevOvv", "purpose", card.ToString()), "Documentation");
			// Once marked, the answer action is gone and the accept action is offered instead.
			Assert.DoesNotContain(DocResource.CreateAnswerSev, Actions());
			Assert.Contains(DocResource.AcceptActionSev, Actions());
		}
	}
}
