using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DMF.Config;
using ZvitInterface;
using ZvitInterface.PortableFormatImport;

namespace ZvitServer
{
	/// <summary>
	/// The import of the portable DBF that IReps.ExportPortableDBF writes: a dBase III table of the documents' headers, its
	/// text in DOS 866 or Windows-1251 (by the table's language driver), each document's file in the memo field DOCDATA of
	/// the memo file (.DBT) of the same name. A tax invoice's file becomes a card as the folder import takes an invoice's
	/// file; another document is refused.
	/// </summary>
	public class PortableNaklImport : IPortableNaklImport
	{
		public IEnumerable<ZDocImpItem> ImportDBF(ImportTaskDescription task)
		{
			var files = ((IEnumerable<ImportParameter>)task.Params).ToList();
			var progress = DMFEnvironment.GetObject<IProgress>();
			var tables = new List<(ImportParameter File, List<Dictionary<string, object>> Records, string Error)>();
			foreach (ImportParameter p in files.Where(f => string.Equals(Path.GetExtension(f.FileName), ".DBF", StringComparison.OrdinalIgnoreCase)))
			{
				ImportParameter memo = files.FirstOrDefault(f => string.Equals(f.FileName, Path.ChangeExtension(p.FileName, ".DBT"), StringComparison.OrdinalIgnoreCase));
				try
				{
					tables.Add((p, Read(progress.ReadTempFileStream(p.FileStreamID), memo == null ? null : progress.ReadTempFileStream(memo.FileStreamID)), null));
				}
				catch (Exception ex)
				{
					// the caller's thread has no handler: a file that can't be read is reported as refused
					tables.Add((p, new List<Dictionary<string, object>>(), ex.Message));
				}
			}
			// the caller waits for the count of documents (-1: none), then follows the documents imported and the files done
			ProgressParam state = ((Progress)progress).Find(task.ProgressId);
			int count = tables.Sum(t => t.Error == null ? t.Records.Count : 1);
			state.ProgressMax = count == 0 ? -1 : count;

			var result = new List<ZDocImpItem>();
			IReps reps = DMFEnvironment.GetObject<IReps>();
			foreach (var table in tables)
			{
				ZDocImpItem Refused(string reason) => new ZDocImpItem { pImpFilesFileName = table.File.FileName, pImpFilesCancelled = DocImpCancelled.ProtocolAvail, pImpFilesIsError = 1,
					pFileUID = table.File.NameStruct?.Grpid ?? 0, pImpProtocol = table.File.FileName + ": " + reason };
				if (table.Error != null)
				{
					result.Add(Refused(table.Error));
				}
				foreach (Dictionary<string, object> r in table.Records)
				{
					if (state.StopProcess)
						return result;
					object V(string name) => r.TryGetValue(name, out object v) ? v : null;
					string charCode = (V("CHARCODE") as string ?? "").ToUpperInvariant();
					string head = string.Format("{0} № {1} від {2:dd.MM.yyyy} {3} {4}", charCode, V("DOCNUM"), V("DOCDATE"), V("PEDRPOU"), V("PNAME")).Trim();
					ZDocImpItem item;
					if (!charCode.IsNaklForm())
						item = Refused(head + ": не податкова накладна");
					else if (!(V("DOCDATA") is byte[] data))
						item = Refused(head + ": немає файлу документа (DOCDATA)");
					else
					{
						item = reps.ImportXMLDoc(table.File.FileName, data, Guid.Empty, task.IdOrg, false, task.CheckDuplicates, null, task.IdUser, DocMoveType.None, null, task.IsBackground);
						item.pImpProtocol = head;
						if (item.pImpFilesCardCode <= 0)
							item = Refused(head + ": " + string.Join("; ", item.ErrorList));
					}
					result.Add(item);
					if (item.pImpFilesCardCode > 0)
						state.ProgressCur++;
				}
				state.ProgressCur2++;
			}
			return result;
		}

		/// <summary>The table's records (deleted ones left out), each a value by field name: text, a date (null when blank), a memo's bytes (null without one).</summary>
		private static List<Dictionary<string, object>> Read(byte[] dbf, byte[] dbt)
		{
			Encoding enc = Encoding.GetEncoding(dbf[29] == 0x65 ? 866 : 1251);
			int count = BitConverter.ToInt32(dbf, 4), headerLength = BitConverter.ToInt16(dbf, 8), recordLength = BitConverter.ToInt16(dbf, 10);
			var fields = new List<(string Name, char Type, int Offset, int Width)>();
			for (int pos = 32, offset = 1; dbf[pos] != 0x0D; pos += 32)
			{
				fields.Add((Encoding.ASCII.GetString(dbf, pos, 11).TrimEnd('\0'), (char)dbf[pos + 11], offset, dbf[pos + 16]));
				offset += dbf[pos + 16];
			}
			var records = new List<Dictionary<string, object>>();
			for (int i = 0; i < count; i++)
			{
				int start = headerLength + i * recordLength;
				if (dbf[start] == '*')
					continue;
				var record = new Dictionary<string, object>();
				foreach (var f in fields)
				{
					string text = enc.GetString(dbf, start + f.Offset, f.Width).Trim();
					record[f.Name] = text == "" ? null : f.Type == 'D' ? DateTime.ParseExact(text, "yyyyMMdd", null) : f.Type == 'M' ? Memo(dbt, int.Parse(text) * 512) : (object)text;
				}
				records.Add(record);
			}
			return records;
		}

		/// <summary>A memo's bytes from its block up to its end mark (two 0x1A); null without the memo file.</summary>
		private static byte[] Memo(byte[] dbt, int offset)
		{
			if (dbt == null)
				return null;
			int end = offset;
			while (dbt[end] != 0x1A || dbt[end + 1] != 0x1A)
				end++;
			var memo = new byte[end - offset];
			Array.Copy(dbt, offset, memo, 0, memo.Length);
			return memo;
		}
	}
}
