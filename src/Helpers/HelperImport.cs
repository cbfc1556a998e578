/*
 * Feeds files from disk into the platform's import routines and then deals with the source files.
 * Each import copies the file into a temporary or server stream through the progress object and
 * passes the resulting id or temp file name to an import call. It then appends or returns a result
 * message, releases temporary data, and deletes, moves or leaves the source file depending on the
 * outcome. Field values read as text are also converted to each field's type before they are set
 * on visual documents or their table rows.
 */
using DMF.Config;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using ZvitInterface;
using ZvitInterface.CustomImport;
using ZvitInterface.Extension;
using ZvitInterface.CustomImport.Quavilor;
using ZvitInterface.RTFDoc;

namespace ZvitShared.Helpers
{
	public static class HelperImport
	{
		public const string SUCCESSFOLDERNAME = "SuccessFiles";
		public const string ERRORFOLDERNAME = "ErrorFiles";
		/// <summary>
		/// Імпортує документи з XML файлів
		/// </summary>
		public static bool ImportXmlFromOptimaFarm(Ctx _Ctx, string fileName, out string message)
		{
			Guid importedFileStreamGUID = Guid.Empty;
			bool result = false;
			try
			{
				// The file is copied into a server stream first. An empty id means the file was
				// missing, so the import stops with the not-found message.
				importedFileStreamGUID = GetServerStreamGuid(fileName);
				if (importedFileStreamGUID == Guid.Empty)
				{
					throw new Exception("Файл не знайдено або він заблокований");
				}
				ZDocumentImplData документ = null;
				RTFDocCrtParam createInfo = new RTFDocCrtParam();
				createInfo.IDOrg = _Ctx.FirmCode;
				createInfo.CrtUserId = _Ctx.IdUser;
				createInfo.OrgEDRPOU = _Ctx.FirmEDRPOU;
				createInfo.CharCode = "OPTIMA";
				createInfo.GlobalEdrpou = "21642228";
				createInfo._RtfDocPart = RTFDocPart.Part01;
				// A null result is treated as a failed creation. On success the document is saved
				// and then closed by its card code.
				документ = ObjHelper.GetRTFs.Import_Optima(importedFileStreamGUID, createInfo);
				if (документ == null)
				{
					throw new Exception("Помилка створення документа, можливо файл не був створенний на основі шаблона Оптими-Фарм");
				}
				документ.SaveDocument(ObjHelper.GetReps);
				ObjHelper.GetReps.CloseDocument(документ.FCardCode);
				message = $"Успішно імпортовано файл : {fileName}";
				result = true;
			}
			catch (Exception ex)
			{
				message = $"Сталася помилка при імпорті {fileName} файлу, {ex.Message}";
			}
			finally
			{
				// The temporary stream is released in every outcome.
				ObjHelper.Progress.DeleteTempFile(importedFileStreamGUID);
			}

			// The source file is deleted only after a successful import; on failure it stays where
			// it is.
			if (result && File.Exists(fileName))
			{
				File.Delete(fileName);
			}
			return result;
		}

		/// <summary>
		/// Follows the same flow as the import above. Here the import call reports success through
		/// its return value and adds its own text, which is appended to the message.
		/// </summary>
		public static bool ImportXmlFromWinner(Ctx _Ctx, string fileName, out string message)
		{
			Guid importedFileStreamGUID = Guid.Empty;
			bool result = false;
			try
			{
				importedFileStreamGUID = GetServerStreamGuid(fileName);
				if (importedFileStreamGUID == Guid.Empty)
				{
					throw new Exception("Файл не знайдено або він заблокований");
				}
				RTFDocCrtParam createInfo = new RTFDocCrtParam();
				createInfo.IDOrg = _Ctx.FirmCode;
				createInfo.CrtUserId = _Ctx.IdUser;
				createInfo.OrgEDRPOU = _Ctx.FirmEDRPOU;
				createInfo.GlobalEdrpou = "20054535";
				createInfo._RtfDocPart = RTFDocPart.Part01;
				string msg;
				if (!ObjHelper.GetRTFs.Import_Winner(importedFileStreamGUID, createInfo, out msg))
				{
					throw new Exception("Помилка створення документа, можливо файл не був створенний на основі шаблона Winner");
				}
				message = $"Успішно оброблено файл : {fileName} \n{msg}";
				result = true;

				// Moving the processed file into the SuccessFiles subfolder beside it is best
				// effort. Any failure is swallowed, so the import still counts as successful.
				try
				{
					if (File.Exists(fileName))
					{
						string successFolder = Path.Combine(Path.GetDirectoryName(fileName), SUCCESSFOLDERNAME);
						if (!Directory.Exists(successFolder))
						{
                            Directory.CreateDirectory(successFolder);
                        }

                        successFolder = Path.Combine(successFolder, Path.GetFileName(fileName));
                        // A file with the same name already in SuccessFiles is replaced.
                        if (File.Exists(successFolder))
                        {
                            File.Delete(successFolder);
                        }
                        File.Move(fileName, successFolder);
					}
				}
				catch
				{

				}
			}
			catch (Exception ex)
			{
				// Errors about a missing template are shortened to a brief message; all other
				// errors keep the exception text.
				if (ex.Message.Contains("Відсутній шаблон з кодом"))
				{
					message = $"Сталася помилка при імпорті файлу {fileName}: Відсутній шаблон";
				}
				else
				{
					message = $"Сталася помилка при імпорті файлу {fileName}: {ex.Message}";
				}
			}
			finally
			{
				ObjHelper.Progress.DeleteTempFile(importedFileStreamGUID);
			}
			return result;
		}

        /// <summary>
        /// In local mode the file is opened directly. Otherwise its contents are copied in 1 MiB
        /// chunks into a temporary stream from the progress object. Returns null when the file does
        /// not exist, and the returned stream is not disposed here.
        /// </summary>
        public static FileStream GetStream(bool isLocal, string fileName)
		{
			int bufferSize = 1024 * 1024;
			FileStream stream = null;
			if (isLocal) // робота з клієнтським додатком на локальній базі
			{
				if (File.Exists(fileName))
				{
					stream = File.OpenRead(fileName);
				}
			}
			else
			{
				IProgress progress = DMFEnvironment.GetObject<IProgress>();

				if (File.Exists(fileName))
				{
					using (FileStream sourceStream = File.OpenRead(fileName))
					{
						stream = progress.GetTmpFileStream();
						ZDocImpItem.CopyStream(sourceStream, stream, bufferSize);
					}
				}
			}

			return stream;
		}

        /// <summary>
        /// Метод для отримання гуид-а файлу в серверному стріімі 
        /// </summary>
        public static Guid GetServerStreamGuid(string fileName)
		{
			// The id stays empty when the file does not exist, and callers test for Guid.Empty to
			// detect that.
			Guid guid = Guid.Empty;
			if (File.Exists(fileName))
			{
				using (FileStream sourceStream = File.OpenRead(fileName))
				{
					guid = ObjHelper.Progress.CreateEmptyServerFileStream();
					int len = 0;
					byte[] buffer = new byte[1024 * 1024];
					// The copy runs in chunks: a 2.5 MiB file is written as 1 MiB, 1 MiB and 0.5
					// MiB, and each write uses only len bytes of the buffer.
					while ((len = sourceStream.Read(buffer, 0, buffer.Length)) > 0)
					{
						ObjHelper.Progress.WriteBufferToTempFile(guid, buffer, len);
					}
					// Rewinds the stream so that its consumer reads from the start.
					ObjHelper.Progress.SeekToBegin(guid);
				}
			}
			return guid;
		}

		/// <summary>
		/// What counts as success depends on the mode: a local import needs a non-empty temp id,
		/// and a server import needs a temp file name. An exception while copying is logged and
		/// returns false. importedItem is assigned before the try, so the out value is always set.
		/// </summary>
		public static bool GetFileSource(string fileName, bool isLocal, CustomImportType importType, out ICustomImportedItem importedItem)
		{
			var result = true;
			importedItem = new ZCommonImportedItem();
			importedItem.OriginalFileName = fileName;
			try
			{
				importedItem.ImportedGuid = GetGuid(isLocal, importedItem);
			}
			catch (Exception e)
			{
				Logger.LogException(e);
				return false;
			}
			if (isLocal && importedItem.ImportedGuid == Guid.Empty)
			{
				result = false;
			}

			if (!isLocal && string.IsNullOrEmpty(importedItem.TmpFileName))
			{
				result = false;
			}

			return result;
		}

		/// <summary>
		/// Applies the same checks as GetFileSource to an existing complex item. On failure it
		/// writes a line to importProto naming the document kind, instead of only logging.
		/// </summary>
		public static bool GetFileSourceComplexItem(ZQuavilorComplexImportedItem importedItem, bool isLocal, StringBuilder importProto)
		{
			var result = true;
			var success = true;

			try
			{
				importedItem.ImportedGuid = GetGuid(isLocal, importedItem);
			}
			catch (Exception e)
			{
				Logger.LogException(e);
				success = false;
			}

			if (success)
			{
				if (isLocal && importedItem.ImportedGuid == Guid.Empty)
				{
					result = false;
				}

				if (!isLocal && string.IsNullOrEmpty(importedItem.TmpFileName))
				{
					result = false;
				}

				success = result;
			}

			if (!success)
			{
				string docType = string.Empty;
				// Types not listed leave docType empty, so the line names only the file.
				switch (importedItem.Type)
				{
					case CustomImportType.Quavilor3_InvoiceNote:
						docType = "видаткової накладной";
						break;
					case CustomImportType.Quavilor2_Bill:
						docType = "рахунку";
						break;
					case CustomImportType.Quavilor4_PriceUp_Protocol:
					case CustomImportType.Quavilor5_PriceDown_Protocol:
						docType = "протоколу зміни ціни";
						break;
				}
				importProto.AppendLine($"XML-файл {importedItem.OriginalFileName} {docType} не вдалося відкрити.");
			}

			return success;
		}

		/// <summary>
		/// Copies the item's original file into a new temp file, rewinds it and records the temp
		/// file name on the item. When the original file is missing, it returns Guid.Empty and
		/// leaves TmpFileName untouched.
		/// </summary>
		public static Guid GetGuid(bool isLocal, ICustomImportedItem importedItem)
		{
			int bufferSize = 1024 * 1024;
			Guid guid = Guid.Empty;
			IProgress progress = DMFEnvironment.GetObject<IProgress>();

			if (File.Exists(importedItem.OriginalFileName))
			{
				using (FileStream sourceStream = File.OpenRead(importedItem.OriginalFileName))
				{
					Guid tmpFileId = progress.GetTmpFileId();
					int len = 0;
					byte[] buffer = new byte[bufferSize];
					while ((len = sourceStream.Read(buffer, 0, buffer.Length)) > 0)
					{
						progress.WriteBufferToTempFile(tmpFileId, buffer, len);
					}
					progress.SeekToBegin(tmpFileId);
					importedItem.TmpFileName = progress.GetTempFileName(tmpFileId);

					guid = tmpFileId;
				}
			}

			return guid;
		}

		/// <summary>
		/// An unknown field is logged and skipped. A null or empty value leaves the field
		/// unchanged, and a conversion or set failure is logged rather than thrown.
		/// </summary>
		public static void SetValueToDoc(DMF.Document.VisualDocument vDoc, string fieldName, string value)
		{
			var prop = vDoc.GetPropertyInfoByName(fieldName);
			if (prop == null)
			{
				Logger.LogError($"Не знайдено поле {fieldName} в документі CharCode \"{vDoc.Report.CharCode}\"");
				return;
			}

			if (!string.IsNullOrEmpty(value))
			{
				try
				{
					vDoc.SetValue(fieldName, GetValueAsObject(prop.Type, value));
				}
				catch (Exception ex)
				{
					Logger.LogError($"Error SetValue(\"{fieldName}\", ...) in document CharCode \"{vDoc.Report.CharCode}\" - {ex}");
				}
            }
		}

		/// <summary>
		/// A failed table lookup or a missing field is logged. A rowIndex at or past the row count
		/// returns silently, so this method never adds rows.
		/// </summary>
		public static void SetValueToTableRow(DMF.Document.VisualDocument vDoc, string tableName, int rowIndex, string fieldName, string value)
		{
			DMF.Document.Data.IDocumentTable vDocTable = null;
			try
			{
				vDocTable = vDoc.GetTable(tableName);
			}
			catch (Exception ex)
			{
				Logger.LogError($"Get table '{tableName}' from doc {vDoc.Name} CharCode \"{vDoc.Report.CharCode}\": {ex}");
				return;
			}

			var prop = vDocTable.GetPropertyByName(fieldName);
			if (prop == null)
			{
				Logger.LogError($"Не знайдено поле {fieldName} в таблиці {tableName} документа CharCode \"{vDoc.Report.CharCode}\"");
				return;
			}

			if (rowIndex >= vDocTable.GetRowCount())
				return;

			var row = vDocTable.GetRow(rowIndex);

			if (!string.IsNullOrEmpty(value))
			{
				try
				{
					row.SetValue(fieldName, GetValueAsObject(prop.Type, value));
				}
				catch (Exception ex)
				{
					Logger.LogError($"Error SetValue(\"{fieldName}\", ...) in document \"{vDocTable.Doc.Name}\" - {ex}");
				}
			}
		}

		/// <summary>
		/// Converts text into what the document expects for the field type. Numbers stay strings
		/// with the decimal mark swapped to match the app culture: with a comma separator, "12.50"
		/// becomes "12,50". Types not handled here return the value unchanged.
		/// </summary>
		public static object GetValueAsObject(DMF.Document.MetaInfo.TypeProperty type, string value)
		{
			switch (type) 
			{
				case DMF.Document.MetaInfo.TypeProperty.Integer:
				case DMF.Document.MetaInfo.TypeProperty.Double:
					if (DMFEnvironment.AppCulture.NumberFormat.CurrencyDecimalSeparator == "," &&
						value.Contains("."))
						return value.Replace(".", ",");

					if (DMFEnvironment.AppCulture.NumberFormat.CurrencyDecimalSeparator == "." &&
						value.Contains(","))
						return value.Replace(",", ".");

					break; 
				case DMF.Document.MetaInfo.TypeProperty.Date:
					// A date that cannot be parsed yields DateTime.MinValue, which is still
					// returned as a date string here.
					return TryGetDateTime(value).ToShortDateString();

				case DMF.Document.MetaInfo.TypeProperty.Time:
					var dt = TryGetDateTime(value);
					// The time is always zero-padded in 24-hour form, so 9:05:03 becomes 09:05:03.
					return $"{dt.Hour.ToString("00")}:{dt.Minute.ToString("00")}:{dt.Second.ToString("00")}";

				case DMF.Document.MetaInfo.TypeProperty.DateTime:
					var dt2 = TryGetDateTime(value);
					// Unlike the Date and Time cases, a failed parse returns null for DateTime
					// fields.
					if (dt2 == DateTime.MinValue)
						return null;
					return dt2;

				case DMF.Document.MetaInfo.TypeProperty.Bool:
					var bval = false;
					if (!bool.TryParse(value, out bval))
						bval = TryGetBool(value);                       
                    return bval;
			}

			return value;
		}

		/// <summary>
		/// Tries the ToDate extension first. If that gives MinValue, it parses the uk-UA form of a
		/// quoted day, a full month name and a year. Latin i is first replaced with the Ukrainian
		/// letter so that month names typed with it still match. A failed parse leaves MinValue.
		/// </summary>
		static DateTime TryGetDateTime(string value)
		{
			var dt = value.ToDate();
			if (dt.Equals(DateTime.MinValue))
			{
				var format = "uk-UA";
				CultureInfo provider = CultureInfo.GetCultureInfo(format);

				string[] sFromFormats = new string[] { "'\"'dd'\"' MMMM yyyy" };
				value = value.Replace('i', 'і');
				DateTime.TryParseExact(value, sFromFormats, provider, DateTimeStyles.None, out dt);
			}

			return dt;
		}

		/// <summary>
		/// This is the fallback after bool.TryParse. It returns true for true, yes or да in any
		/// case, or for any integer above zero: "2" gives true, while "0" and "-1" give false.
		/// </summary>
		static bool TryGetBool(string value)
		{
			if (string.IsNullOrEmpty(value))
				return false;

			if (value.Equals("true", StringComparison.OrdinalIgnoreCase) ||
				value.Equals("yes", StringComparison.OrdinalIgnoreCase) ||
				value.Equals("да", StringComparison.OrdinalIgnoreCase))
				return true;

			int nVal;
			if (int.TryParse(value, out nVal) && nVal > 0)
				return true;

			return false;
		}

		/// <summary>
		/// Moves the file into destinationFolder, creating the folder if needed. An existing file
		/// with the same name is replaced by copying over it and then deleting the source, because
		/// File.Move does not overwrite. Returns the new path, or an empty string if any step
		/// throws.
		/// </summary>
		public static string MoveFileToFolder(string importedDoc, string destinationFolder)
		{
			if (!Directory.Exists(destinationFolder))
				Directory.CreateDirectory(destinationFolder);

			var archivedFile = Path.Combine(destinationFolder, Path.GetFileName(importedDoc));
			try
			{
				if (!File.Exists(archivedFile))
				{
					File.Move(importedDoc, archivedFile);
				}
				else
				{
					File.Copy(importedDoc, archivedFile, true);
					File.Delete(importedDoc);
				}
			}
			catch
			{
				return string.Empty;
			}

			return archivedFile;
		}

		/// <summary>
		/// Overload without extra parameters; it passes null for voPar.
		/// </summary>
		public static bool ImportCommonItem(string fileName, Ctx ctx, StringBuilder importProto, string folderName, CustomImportType importType)
		{
			return ImportCommonItem(fileName, ctx, importProto, folderName, importType, null);
		}

		public static bool ImportCommonItem(string fileName, Ctx ctx, StringBuilder importProto, string folderName, CustomImportType importType, List<KeyValuePair<string, string>> voPar)
		{
			ICustomImportedItem importedItem;
			bool result = false;

			// If the file cannot be copied to a temp source, the protocol gets one line and the
			// file stays where it is.
			if (!GetFileSource(fileName, ctx.IsLocal, importType, out importedItem))
			{
				importProto.AppendLine($"XML-файл {fileName} матеріалу не вдалося відкрити.");
				return result;
			}
			var message = string.Empty;
			var docInfo = new ZvitInterface.RTFDoc.RTFDocCrtParam();
			docInfo.IDOrg = ctx.FirmCode;
			docInfo.CrtUserId = ctx.IdUser;
			docInfo.OrgEDRPOU = ctx.FirmEDRPOU;
			result = ObjHelper.GetRTFs.ImportCommonItem(importedItem, docInfo, ctx.IsLocal, importType, out message, voPar);

			// The import's own message is appended whether the import succeeded or not.
			importProto.AppendLine(message);

			// For these three types, success deletes the source and failure moves it to
			// ErrorFiles. For all other types only success moves the file, into SuccessFiles, and
			// failure leaves it in place.
			if (importType == CustomImportType.WintastyItems || importType == CustomImportType.WintastyPrice || importType == CustomImportType.WintastySupply)
			{
				if (result)
				{
					try
					{
						if (File.Exists(fileName))
						{
							File.Delete(fileName);
						}
					}
					catch
					{

					}

				}
				else
				{
					MoveFileToFolder(fileName, Path.Combine(folderName, ERRORFOLDERNAME));
				}
			}
			else
			{
				if (result)
					MoveFileToFolder(fileName, Path.Combine(folderName, SUCCESSFOLDERNAME));
			}


			return result;
		}
	}
}
