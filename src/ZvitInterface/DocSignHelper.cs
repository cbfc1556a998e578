namespace ZvitInterface
{
	using System;
	using System.Collections.Generic;
	using System.Drawing;
	using System.Drawing.Drawing2D;
	using System.Drawing.Imaging;
	using System.IO;
	using ZvitData;
	using ZvitInterface.RTFDoc;

	/// <summary>
	/// Sets of signatures, the saving of done signatures, and the pictures of signatures and stamps.
	/// </summary>
	public static class DocSignHelper
	{
		/// <summary>The organisation's set of signatures for a subsystem (tax invoices when none is given).</summary>
		public static SignInfo[] CreateSignQueueList(long firmCode, ZFormPartSubSys subSys = ZFormPartSubSys.NAKL)
		{
			return ObjHelper.SignSettings.GetSignInfoList(firmCode, subSys) ?? new SignInfo[0];
		}

		/// <summary>Whether the signature in the row is the last one of the set (for the invoices, NAKL, the set of the card's form).</summary>
		public static bool IsAllSignMake(long firmCode, RepDS.DOCSIGNRow signRow, ZFormPartSubSys subSys)
		{
			if (signRow == null)
				return false;
			if (subSys == ZFormPartSubSys.NAKL)
				subSys = ObjHelper.GetReps.GetFormCodeByCardCode(signRow.CARDCODE).GetFormPartByFormCode();
			SignInfo[] queue = CreateSignQueueList(firmCode, subSys);
			return queue.Length > 0 && signRow.SIGNNUM >= queue.Length;
		}

		public static string SignerName(DocSignState signState)
		{
			switch (signState)
			{
				case DocSignState.Director:
					return "Керівник";
				case DocSignState.Accountant:
					return "Бухгалтер";
				case DocSignState.Stamp:
					return "Печатка";
				case DocSignState.Employee:
				case DocSignState.AnyEmployee:
					return "Співробітник";
				case DocSignState.Visa:
					return "Віза";
				case DocSignState.Agree:
				case DocSignState.MakeAgree:
					return "Погодження";
				case DocSignState.Executor:
					return "Виконавець";
				case DocSignState.DRFO:
				case DocSignState.Person:
					return "Фізична особа";
				default:
					return signState.ToString();
			}
		}

		public static string GetSignCmplName(ZFormPartSubSys subSys)
		{
			switch (subSys)
			{
				case ZFormPartSubSys.PN:
				case ZFormPartSubSys.NAKL:
				case ZFormPartSubSys.ctxNAKL:
					return "Податкові накладні";
				case ZFormPartSubSys.DOD2:
					return "Розрахунки коригування";
				case ZFormPartSubSys.EXCISEINVOICEWAYBILL:
					return "Акцизні накладні";
				case ZFormPartSubSys.EXCISEINVOICEUPDATE:
					return "Розрахунки коригування акцизних накладних";
				case ZFormPartSubSys.ETTN:
					return "Електронні ТТН";
				case ZFormPartSubSys.NaklGovQry:
					return "Запити до ДПС";
				case ZFormPartSubSys.DocFlow:
				case ZFormPartSubSys.Dm:
					return "Звітність";
				case ZFormPartSubSys.RTFDocuments:
					return "Первинні документи";
				default:
					return subSys.ToString();
			}
		}

		/// <summary>
		/// Writes a done signature into the signing registry row: its number and the send state it gives;
		/// with saveToDb the row is stored and the signing recorded in the document's journal, with saveStatus
		/// the document takes that state, and the last signature names the document's signer.
		/// </summary>
		public static void SaveDocSignRow(RepDS.DOCSIGNRow signRow, DoneSignInfo signInfo, int signNum, string userLogin, bool isNet,
			bool isLastSign, bool saveStatus, bool saveToDb)
		{
			DocSendStt state = signInfo.SignState == DocSignState.Auto ? signInfo.ResultState : signInfo.SignState.GetSendSttForSignState();
			signRow.SIGNNUM = signNum;
			signRow.STATE = (int)state;
			if (!saveToDb)
				return;
			IReps reps = ObjHelper.GetReps;
			// Only the given row: the table's other rows may hold files cleared in memory only.
			RepDS.DOCSIGNDataTable row = (RepDS.DOCSIGNDataTable)signRow.Table.Clone();
			row.ImportRow(signRow);
			reps.SaveDocSignRow(row);
			signRow.AcceptChanges();
			long cardCode = signRow.CARDCODE;
			if (cardCode <= 0)
				return;
			reps.AddCardJournalOperWithSendStt(cardCode, signRow.FILENAME, OperFileType.DOC, state, signInfo.ToString(), null,
				operator_name: isNet ? userLogin : null);
			if (saveStatus)
				reps.SaveDocSTT(cardCode, (int)state);
			if (isLastSign && !string.IsNullOrEmpty(signInfo.GetSignerName()))
				reps.SaveDocSigner(cardCode, signInfo.GetSignerName());
		}

		/// <summary>Stores the pictures of the done signatures with the document.</summary>
		public static void SaveSignImages(long cardCode, long firmCode, List<DoneSignInfo> signs)
		{
			if (cardCode <= 0 || signs == null || signs.Count == 0)
				return;
			List<RepSignImage> images = new List<RepSignImage>();
			foreach (DoneSignInfo si in signs)
			{
				bool stamp = si.SignState == DocSignState.Stamp || si.SignState == DocSignState.FirmStamp;
				byte[] data = stamp ? GetStampImageData(si.SignerName, si.EDRPOU) : GetImgFileBuffer("ЕП " + si.GetSignerName(), si.SignState, 96, false);
				images.Add(new RepSignImage { Data = data, SignState = si.SignState, SignerDrfo = si.Drfo, SignerName = si.SignerName, SignerPosName = si.PosName });
			}
			ObjHelper.GetReps.SaveDocSignImages(firmCode, cardCode, images, null, true);
		}

		/// <summary>A picture of a signature: the text in a frame, with the role above it.</summary>
		public static Image GetImg(string text, DocSignState signState, int dpi, bool isNakl)
		{
			float scale = dpi / 96f;
			string caption = isNakl ? SignerName(signState) : SignInfo.GetStatePfx(signState).TrimEnd(' ', ':');
			Bitmap bmp = new Bitmap((int)(260 * scale), (int)(70 * scale));
			bmp.SetResolution(dpi, dpi);
			using (Graphics g = Graphics.FromImage(bmp))
			using (Font small = new Font(FontFamily.GenericSansSerif, 7f))
			using (Font big = new Font(FontFamily.GenericSansSerif, 9f, FontStyle.Bold))
			using (Pen pen = new Pen(Color.DarkBlue, 2 * scale))
			{
				g.SmoothingMode = SmoothingMode.AntiAlias;
				g.Clear(Color.Transparent);
				g.DrawRectangle(pen, pen.Width, pen.Width, bmp.Width - 2 * pen.Width, bmp.Height - 2 * pen.Width);
				StringFormat center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
				g.DrawString(caption, small, Brushes.DarkBlue, new RectangleF(0, 4 * scale, bmp.Width, 18 * scale), center);
				g.DrawString(text ?? string.Empty, big, Brushes.DarkBlue, new RectangleF(4 * scale, 22 * scale, bmp.Width - 8 * scale, bmp.Height - 26 * scale), center);
			}
			return bmp;
		}

		public static byte[] GetImgFileBuffer(string text, DocSignState signState, int dpi, bool isNakl)
		{
			using (Image img = GetImg(text, signState, dpi, isNakl))
				return ToPng(img);
		}

		/// <summary>A round stamp with the organisation's name along the ring and its EDRPOU in the middle.</summary>
		public static Image GetStampImage(string orgName, string edrpou)
		{
			const int size = 240;
			Bitmap bmp = new Bitmap(size, size);
			using (Graphics g = Graphics.FromImage(bmp))
			using (Pen pen = new Pen(Color.DarkBlue, 3))
			using (Font ring = new Font(FontFamily.GenericSansSerif, 9f, FontStyle.Bold))
			using (Font middle = new Font(FontFamily.GenericSansSerif, 12f, FontStyle.Bold))
			{
				g.SmoothingMode = SmoothingMode.AntiAlias;
				g.Clear(Color.Transparent);
				g.DrawEllipse(pen, 3, 3, size - 6, size - 6);
				g.DrawEllipse(pen, 40, 40, size - 80, size - 80);
				string name = (orgName ?? string.Empty).Trim();
				float step = name.Length == 0 ? 0 : Math.Min(12f, 340f / name.Length);
				float angle = -90 - step * (name.Length - 1) / 2;
				foreach (char c in name)
				{
					GraphicsState st = g.Save();
					g.TranslateTransform(size / 2f, size / 2f);
					g.RotateTransform(angle + 90);
					g.DrawString(c.ToString(), ring, Brushes.DarkBlue, -5, -size / 2f + 10);
					g.Restore(st);
					angle += step;
				}
				StringFormat center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
				g.DrawString(edrpou ?? string.Empty, middle, Brushes.DarkBlue, new RectangleF(0, 0, size, size), center);
			}
			return bmp;
		}

		public static byte[] GetStampImageData(string orgName, string edrpou)
		{
			using (Image img = GetStampImage(orgName, edrpou))
				return ToPng(img);
		}

		static byte[] ToPng(Image img)
		{
			using (MemoryStream ms = new MemoryStream())
			{
				img.Save(ms, ImageFormat.Png);
				return ms.ToArray();
			}
		}
	}
}
