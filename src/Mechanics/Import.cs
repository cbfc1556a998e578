/*
 * Imports a batch of XML files into document items for the current firm and returns a list of
 * ImportingFile entries, where failed files carry an error message and no items. DoImport routes
 * each file by name and content. NBU-to-tax-service files and SCH_ packages go to their own
 * repository imports. UNI XML files are first checked for EDRPOU and CHARCODE tags and for a firm
 * match. Any other XML goes to the generic importer. File data reaches the repository either as a
 * byte buffer in a local context or as a temp file keyed by a Guid otherwise, while cancellation
 * and progress go through callbacks on BackgroundImpParams.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using ZvitInterface;
using ZvitShared.Helpers;
using ZvitShared.Resource;

namespace ZvitShared.Mechanics
{
  class Import
  {

    /// <summary>
    /// Supplies the context (firm code, user, EDRPOU, local flag), the import options and the
    /// NeedStop, OnFileProcessed and WeightIncreased callbacks used by DoImport.
    /// </summary>
    BackgroundImpParams _Params;

    public Import(BackgroundImpParams par)
    {
      _Params = par;
    }

    /// <summary>
    /// One failing file yields an entry with null ImpItems and does not stop the batch.
    /// Early-continue paths skip the OnFileProcessed and WeightIncreased calls at the end of the
    /// loop, so the NBU and SCH_ branches raise OnFileProcessed themselves, while rejected files
    /// raise neither.
    /// </summary>
    public List<ImportingFile> DoImport(List<string> fileNames)
    {
      // noneUse takes two out values from the UNI XML preload that are not used afterwards; the
      // two status flags are passed on to ImportUNIXMLDoc.
      int noneUse = 0;
      bool eventSrvStatus = false, taxSrvStatus = false;

      List<ImportingFile> files = new List<ImportingFile>();

      // Reused across files; its keys are reset before each UNI XML preload.
      Dictionary<string, string> impPrmDic = new Dictionary<string, string>();
      var progress = DMF.Config.DMFEnvironment.GetObject<ZvitInterface.IProgress>();
      foreach (var fileName in fileNames)
      {
        // Cancellation is checked before each file; breaking out returns the entries gathered so
        // far.
        if ((_Params.NeedStop != null) && _Params.NeedStop(null)) break;
        FileStream fs = null;
        // Before the repository import, id is set for a non-local context (temp file) and buffer
        // for a local one; the finally block deletes the temp file whenever id was assigned.
        Guid id = Guid.Empty;

        byte[] buffer = null;
        long bufLen = 0;
        try
        {
          try
          {
            if (fileName == null)
            {
              continue;
            }

            DMF.Config.Logger.LogDebug("Import.DoImport", $"Розпочато імпорт файлу {fileName}");

            string ext = Path.GetExtension(fileName).ToUpper();

            if (ext != ".XML")
            {
              AddErroneousElement(files, fileName, ZvitSharedResource.WRONG_FORMAT);
              continue;
            }

            string fName = Path.GetFileName(fileName);

            // A null result from ImportNBU2GNAUDoc adds no entry, but the file still counts as
            // processed.
            if(ZDocImpItem.IsNBU2GNAUFileName(fName)|| ZDocImpItem.IsNBU2GNAUXmlFileName(fName))
            {
              var itemNBU = ObjHelper.GetReps.ImportNBU2GNAUDoc(fName, File.ReadAllBytes(fileName), _Params.Context.FirmCode, _Params.Context.IdUser);
              if (itemNBU != null)
                files.Add(new ImportingFile(fileName, new List<ZDocImpItem> { itemNBU }));

              _Params.OnFileProcessed?.Invoke();
              continue;
            }

            if (fName.ToUpper().StartsWith("SCH_")) //якщо це файл розрахунок до декларації з УДПС або АЦСК
            {
              using (FileStream fStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
              {
                using (XmlTextReader xmlReader = new XmlTextReader(fStream))
                {
                  while (xmlReader.Read())
                  {
                    // The unbraced if below is the body of this element check.
                    if (xmlReader.NodeType == XmlNodeType.Element)

                      if (xmlReader.Name == "PAKAGE_SUBS")
                      {
                        // ReadSubtree plus one Read positions the reader on the PAKAGE_SUBS
                        // element, so ReadOuterXml yields that element's full XML text for
                        // ImportUkrTeleComDoc.
                        XmlReader subPackageXr = xmlReader.ReadSubtree();
                        subPackageXr.Read();
                        string subPackage = subPackageXr.ReadOuterXml();

                        List<ZDocImpItem> items = null;
                        try
                        {
                          items = ObjHelper.GetReps.ImportUkrTeleComDoc(subPackage, _Params.Context.FirmCode, _Params.Context.IdUser, _Params.Context.FirmEDRPOU, fName.ToUpper());
                        }
                        catch (Exception ex)
                        {
                          AddErroneousElement(files, fileName, ex.Message);
                          _Params.OnFileProcessed?.Invoke();
                          // This continue resumes the while loop, so after an error entry is
                          // recorded, scanning goes on to later PAKAGE_SUBS elements in the same
                          // file.
                          continue;
                        }

                        foreach (ZDocImpItem item in items) files.Add(new ImportingFile(fileName, new List<ZDocImpItem> { item }));
                      }
                  }
                }

                _Params.OnFileProcessed?.Invoke();
                continue;
              }
            }

            fs = File.OpenRead(fileName);
            bufLen = fs.Length;

            var unixXML = false;
            if (ZDocImpItem.CheckIsStreamUniXML(fs))
            {
              // Keys are reset to null so the lookups below cannot throw, and a tag absent from
              // this file reads as null rather than the previous file's value.
              impPrmDic["EDRPOU"] = null;
              impPrmDic["CHARCODE"] = null;
              impPrmDic["CARDWITHKVT"] = null;
              ZDocImpItem.PreloadUNIXmlValuesFromStream(impPrmDic, fs, out noneUse, out noneUse, out taxSrvStatus, out eventSrvStatus);

              string fieldValue = impPrmDic["EDRPOU"];
              string fieldValue2 = impPrmDic["CHARCODE"];
              string fieldValue3 = impPrmDic["CARDWITHKVT"];

              if(string.IsNullOrEmpty(fieldValue))
              {
                AddErroneousElement(files, fileName, $"{ZvitSharedResource.TAG_MISSING}EDRPOU");
                continue;
              }

              if (string.IsNullOrEmpty(fieldValue2))
              {
                AddErroneousElement(files, fileName, $"{ZvitSharedResource.TAG_MISSING}CHARCODE");
                continue;
              }

              // A foreign EDRPOU is accepted only for a covering form whose CARDWITHKVT is neither
              // "1" nor "true". For example, with firm EDRPOU 111 and file EDRPOU 222, a covering
              // form with CARDWITHKVT "0" passes, while "1" or a non-covering CHARCODE is
              // rejected.
              if (_Params.Context.FirmEDRPOU != fieldValue)
                if (!NaklFunction.IsCoveringForm(fieldValue2) || (fieldValue3 == "1" || fieldValue3 == "true"))
                {
                  AddErroneousElement(files, fileName, string.Format(ZvitSharedResource.WrongEdrpou, fieldValue));
                  continue;
                }
              unixXML = true;
            }

            // Non-local contexts stream the file in 1 MiB chunks into a temp file named by a new
            // Guid, so the repository receives that id and a null buffer.
            if (!_Params.Context.IsLocal)
            {
              id = Guid.NewGuid();
              progress.CreateTempFile(id);

              byte[] buf = new byte[1024 * 1024];
              int count;
              while ((count = fs.Read(buf, 0, buf.Length)) > 0)
              {
                progress.WriteBufferToTempFile(id, buf, count);
              }
            }
            else
            {
              using (MemoryStream stream = new MemoryStream())
              {
                // Rewinds because the UNI XML checks read from fs, so the whole file is copied
                // into buffer.
                fs.Seek(0, SeekOrigin.Begin);
                fs.CopyTo(stream);
                stream.Seek(0, SeekOrigin.Begin);

                buffer = stream.ToArray();
              }
            }

            if (unixXML)
            {
              var zDocImpItems = ObjHelper.GetReps.ImportUNIXMLDoc(
                filePath: fileName,
                buffer: buffer,
                id: id,
                firmc: _Params.Context.FirmCode,
                create: false,
                checkNakl: _Params.CheckForDuplNakl,
                zNakl: null,
                idUser: _Params.Context.IdUser,
                moveType: DocMoveType.None,
                recalc: !_Params.DoNotRecalcNakl,
                eventSrvStatus: eventSrvStatus,
                taxSrvStatus: taxSrvStatus,
                id_dHub: -1,
                list_nakl: null,
                forceUpgrade: false,
                typeDup: TypeImpDup.None,
                id_corr: -1,
                pfEdrpou: _Params.Context.FirmEDRPOU,
                SpecOpWebFail: false,
                xmlKvtRes: null,
                progressParam: _Params.ProgressParam?.Id,
                setErpn: _Params.SetNaklInERPN,
                strPOSTREG_TOTALS_Exceeded_tolerance: null,
                firmEDRPOU: _Params.Context.FirmEDRPOU);

              files.Add(new ImportingFile(fileName, zDocImpItems));
            }
            else
            {
              var zDocImpItem = ObjHelper.GetReps.ImportXMLDoc(
                fileName,
                buffer,
                id,
                _Params.Context.FirmCode,
                create: false,
                checkNakl: _Params.CheckForDuplNakl,
                zNakl: null,
                idUser: _Params.Context.IdUser,
                moveType: DocMoveType.None,
                id_corr: null,
                recalc: !_Params.DoNotRecalcNakl,
                id_dHub: -1,
                good_code_to_check: false,
                createOnlyValid: false,
                simpleXmlValidation: true,
                setErpn: _Params.SetNaklInERPN,
                xmlKvtRes: null,
                postreg_totals_exceeded_tolerance: null,
                forcePeriodPrecision: null,
                forceNakl: true,
                specOpWebFail: false
              );

              files.Add(new ImportingFile(fileName, new List<ZDocImpItem> { zDocImpItem }));
            }
          }
          catch (Exception ex)
          {
            // Rethrowing the base exception unwraps wrapped errors, so the catches below classify
            // by the innermost exception type.
            throw ex.GetBaseException();
          }
        }
        catch (DocOperationException ex)
        {
          // DocOperationException messages are recorded as they are, IOException entries get no
          // text but the IsIOException flag, and any other exception is recorded with its full
          // ToString output.
          AddErroneousElement(files, fileName, ex.Message);
        }
        catch (IOException)
        {
          AddErroneousElement(files, fileName, null, true);
        }
        catch (Exception ex)
        {
          AddErroneousElement(files, fileName, ex.ToString());
        }
        finally
        {
          if (id != Guid.Empty)
          {
            progress.DeleteTempFile(id);
          }
          if (fs != null)
          {
            fs.Dispose();
            fs = null;
          }
        }

        _Params.OnFileProcessed?.Invoke();

        // Reports the file's size in bytes, only for files that were opened and reached this point
        // without an early continue.
        if (bufLen > 0)
          _Params.WeightIncreased?.Invoke(bufLen);
      }

      return files;
    }

    /// <summary>
    /// Builds the entry for a failed file: ERROR_MESSAGE is formatted with the file name and err,
    /// and ImpItems stays null.
    /// </summary>
    void AddErroneousElement(List<ImportingFile> files, string fileName, string err, bool isIOException = false)
    {
      string errMessage = string.Format(ZvitSharedResource.ERROR_MESSAGE, fileName, err);
      files.Add(new ImportingFile(fileName, null) { ErrMessage = errMessage, IsIOException = isIOException });
    }
  }

  /// <summary>
  /// Outcome of importing one file; entries built by AddErroneousElement have null ImpItems and an
  /// ErrMessage, and successful ones hold the created items.
  /// </summary>
  public class ImportingFile
  {
    public string FileName;
    public List<ZDocImpItem> ImpItems;
    public string ErrMessage;
    public bool IsIOException;

    public ImportingFile(string fileName, List<ZDocImpItem> zDocImpItems)
    {
      FileName = fileName;
      ImpItems = zDocImpItems;
    }
  }
}
