using System;
using System.Data;
using System.Linq;
using ZvitData;
using ZvitInterface;
using ZvitInterface.MessageParsingData;
using ZvitShared.MessageParsing;

namespace ZvitServer
{
	/// <summary>
	/// The mail address book (ADDRBOOK), the organisations' mail settings (MAILSERVERS) and the journal's
	/// operation blocks. The transport itself (send, receive, mailboxes) is the mail server's (IZMail).
	/// </summary>
	public class ZMail : IMailBook
	{
		private static DMF.Storage.SQLKeeper.SQLKeeper Db => StartupConnect.Db;

		/// <summary>The address of the code; null when the book has none (as its callers read it).</summary>
		public MailAddrBookDS.ADDRBOOKDataTable GetAddrByCode(long addrCode)
		{
			MailAddrBookDS.ADDRBOOKDataTable addr = Db.Fill(new MailAddrBookDS.ADDRBOOKDataTable(), "SELECT * FROM ADDRBOOK WHERE CODE = @p0", addrCode);
			return addr.Count > 0 ? addr : null;
		}

		/// <summary>
		/// The organisation's addresses of a kind; <paramref name="edrpou"/> (when given) is the receiver's code
		/// (RCVPARENT) or certificate (CERTSERIAL), <paramref name="dept"/> (when given) its unit.
		/// </summary>
		public MailAddrBookDS.ADDRBOOKDataTable GetAddrListByType(MailAddrType addrType, long firmCode, string edrpou, bool withDeleted = false, string dept = null)
		{
			return Db.Fill(new MailAddrBookDS.ADDRBOOKDataTable(), "SELECT * FROM ADDRBOOK WHERE RCVTYPE = @p0 AND RCVORG = @p1 " +
				"AND (COALESCE(@p2, '') = '' OR RCVPARENT = @p2 OR CERTSERIAL = @p2) AND (COALESCE(@p3, '') = '' OR RCVDEPT = @p3) ORDER BY CODE",
				(short)addrType, firmCode, edrpou ?? "", dept ?? "");
		}

		/// <summary>
		/// Saves the changed addresses as the organisation's addresses of a kind. With <paramref name="replace"/>,
		/// its stored addresses of that kind (and receiver, when given) that the list no longer holds are removed.
		/// </summary>
		public MailAddrBookDS.ADDRBOOKDataTable SaveAddrList(MailAddrBookDS.ADDRBOOKDataTable addrList, MailAddrType addrType, long firmCode, string edrpou = null, int part = 0, bool replace = false)
		{
			foreach (DataRow row in addrList.Rows.Cast<DataRow>().Where(r => r.RowState == DataRowState.Added))
			{
				if (row.IsNull("RCVTYPE"))
					row["RCVTYPE"] = (short)addrType;
				if (row.IsNull("RCVORG"))
					row["RCVORG"] = firmCode;
			}
			if (replace)
			{
				var kept = addrList.Rows.Cast<DataRow>().Where(r => r.RowState != DataRowState.Deleted && r.RowState != DataRowState.Added).Select(r => (long)Convert.ToDecimal(r["CODE"])).ToArray();
				Db.Execute("DELETE FROM ADDRBOOK WHERE RCVTYPE = @p0 AND RCVORG = @p1 AND (COALESCE(@p2, '') = '' OR RCVPARENT = @p2 OR CERTSERIAL = @p2) AND NOT (CODE = ANY(@p3))",
					(short)addrType, firmCode, edrpou ?? "", kept);
			}
			Db.Save(addrList, "ADDRBOOK");
			return addrList;
		}

		public void UpdateCertSerial(long addrCode, string serial)
		{
			Db.Execute("UPDATE ADDRBOOK SET CERTSERIAL = @p1 WHERE CODE = @p0", addrCode, serial);
		}

		/// <summary>
		/// The partner's address in the organisation's book; when absent and <paramref name="create"/>, one is
		/// added under the partner's name from the partners' book. 0 when there is none.
		/// </summary>
		public long GetPartnerRecCode(long firmCode, string edrpou, bool create, string dept, bool updateName)
		{
			MailAddrBookDS.ADDRBOOKDataTable book = GetAddrListByType(MailAddrType.Contragent, firmCode, edrpou, false, dept);
			string name = create || updateName ? Db.Scalar<string>("SELECT P.NAME FROM HBPARTNER P JOIN HBPARTNERGRP G ON G.CODE = P.IDPARTNERGRP WHERE G.IDORG = @p0 AND P.NUM = @p1 ORDER BY P.CODE LIMIT 1", firmCode, edrpou) : null;
			if (book.Count > 0)
			{
				if (updateName && name != null)
					Db.Execute("UPDATE ADDRBOOK SET RCVNAME = @p1 WHERE CODE = @p0", book[0].CODE, name);
				return book[0].CODE;
			}
			if (!create || string.IsNullOrEmpty(edrpou))
				return 0;
			MailAddrBookDS.ADDRBOOKRow row = book.NewADDRBOOKRow();
			row.RCVPARENT = edrpou;
			row.RCVNAME = name ?? edrpou;
			row["RCVDEPT"] = (object)dept ?? DBNull.Value;
			row.USESPECOP = 0;
			book.AddADDRBOOKRow(row);
			return SaveAddrList(book, MailAddrType.Contragent, firmCode)[0].CODE;
		}

		public MailAddrBookDS.MAILSERVERSDataTable GetMailSettings(long firmCode)
		{
			return Db.Fill(new MailAddrBookDS.MAILSERVERSDataTable(), "SELECT * FROM MAILSERVERS WHERE IDORG = @p0 ORDER BY CODE", firmCode);
		}

		/// <summary>The certificate of the government gateway of a kind (CERTIF.CERTTYPE) for the receiver's code.</summary>
		public byte[] GetGateCertByGovType(int govType, string edrpou)
		{
			return Db.Scalar("SELECT CERTDATA FROM CERTIF WHERE CERTTYPE = @p0 AND EDRPOU = @p1 ORDER BY DTEND DESC NULLS LAST LIMIT 1", govType, edrpou) as byte[];
		}

		/// <summary>The operation block's text and signers (checked as <paramref name="checkParams"/> asks); null without a block.</summary>
		public void ParseOpBlock(byte[] data, bool comLibrary, SignCheckParams checkParams, long idUser, ref OpInfo opInfo, bool saveSigners)
		{
			opInfo = null;
			if (data != null)
				DocOpParser.ParseOpBlock(data, comLibrary, checkParams, idUser, out opInfo);
		}

		/// <summary>The same for the block of the journal's operation (CARDJOURNALOPER).</summary>
		public void ParseOpBlock(long journalCode, bool comLibrary, SignCheckParams checkParams, long idUser, ref OpInfo opInfo, bool saveSigners)
		{
			ParseOpBlock(Db.Scalar("SELECT DATAFILE FROM CARDJOURNALOPER WHERE CODE = @p0", journalCode) as byte[], comLibrary, checkParams, idUser, ref opInfo, saveSigners);
		}
	}
}
