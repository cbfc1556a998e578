/*
 * Resolves a list of partner entries for outgoing documents against the partner reference book and
 * the mail address book, then writes any new records back to the server. Update runs _Update in
 * stages over the shared _PInfoList. The stages resolve each entry by EDRPOU or IPN, optionally
 * sync with the central reference book when EDK checks are enabled, fill in a missing EDRPOU, then
 * check certificates and build new partner and address-book rows in local tables. New rows carry
 * negative temporary codes that are swapped for server codes before SaveRefBookData or
 * SaveRefBookDataInBackground stores them. Per-entry failures go through RegisterError, which sets
 * IsFailed and either shows a prompt or appends to Proto in ProtocolMode; derived classes supply
 * the abstract hooks for conflicts, update permission and saving.
 */
namespace ZvitInterface.Utl
{
  using ZvitData;
  using DMF.Config;

  using System;
  using System.Data;
  using System.Collections.Generic;
  using System.Windows.Forms;
  
  using ZvitInterface.RTFDoc;
  using ZvitInterface.UniCrypt;

  ///<summary>
  /// Загального призначення класс для обновлення даних з довідника контрагентів
  ///</summary>
  public abstract class RefBookUpdater
  {      
    #region Поля / Свойства
    /// <summary>
    /// Shared working list that every stage iterates. PartnersInfo creates it lazily, but
    /// SetPassed, CheckDocPartner, CheckSendDocUrl and _Update read the field directly, so the list
    /// must be assigned or read through PartnersInfo before those run.
    /// </summary>
    protected List<PartnerInfo> _PInfoList;
    /// <summary>
    /// Organization context that supplies the firm code, user id, firm EDRPOU and Dept, and the EDK
    /// flags. When it is a ZvitShared.Helpers.Ctx, it also holds the cache of EDRPOUs whose
    /// certificate was recently found absent.
    /// </summary>
    protected CtxBase _OrgInfo;
    /// <summary>
    /// Result returned by SyncWithCentralRefBook. Synced data is copied back into the entries only
    /// when this equals Ok.
    /// </summary>
    private PartnerSyncResult _SyncResult;
    /// <summary>
    /// Read by NeedCreateAddrBookRec to decide whether some excise and D2 form codes need an
    /// address-book record.
    /// </summary>
    private bool _CanUsePostamt;

    /// <summary>
    /// Called at the end of _Update when manual search did not succeed. It receives the local
    /// partner tables, the new address rows and the map from address row code to entry. Returning
    /// false triggers the rollback that clears IsAdding and ResolvedPartner.
    /// </summary>
    protected abstract bool SaveRefBookData(PartnerDS partnerDS, MailAddrBookDS.ADDRBOOKDataTable addrBook,
      Dictionary<long, PartnerInfo> addrPartnerData);

    protected abstract bool SetPartnerEdrpou(PartnerInfo pinfo, PartnerDS partnerDS);
    /// <summary>
    /// Called when an IPN lookup gives several candidates. The candidate list is null when the
    /// entry has its own EDRPOU. Returning false makes the caller register CantResolveId for the
    /// entry.
    /// </summary>
    protected abstract bool ResolveExistingPartnerConflict(PartnerInfo pInfoDoc,
      List<PartnerInfo> validPartners, PartnerInfo[] pInfoStored, out PartnerInfo resolved);
    /// <summary>
    /// Gates PartnerInfoUpdater.Update. For a new partner it receives the empty PartnerDS created
    /// for that entry, not the dataset holding the new row.
    /// </summary>
    protected abstract bool CanUpdatePartner(PartnerDS pDS, PartnerInfo pi);
    /// <summary>
    /// Last of three conditions that must all hold before the registers service is queried for an
    /// entry.
    /// </summary>
    protected abstract bool NeedUpdateFromService(PartnerInfo pInfo);

    /// <summary>
    /// Only stores the context; the partner list is created on first access to PartnersInfo.
    /// </summary>
    public RefBookUpdater(CtxBase orgInfo)
    {
      _OrgInfo = orgInfo;
    }

    public PartnerSyncResult SyncResult
    {
      get { return _SyncResult; }
      set { _SyncResult = value; }
    }

    public bool CanUsePostamt
    {
      get { return _CanUsePostamt; }
      set { _CanUsePostamt = value; }
    }

    /// <summary>
    /// Defaults to true.
    /// </summary>
    private bool _DocFlowChecksEnabled = true;

    public bool DocFlowChecksEnabled
    {
      get { return _DocFlowChecksEnabled; }
      set { _DocFlowChecksEnabled = value; }
    }

    /// <summary>
    /// When true, RegisterError appends items to Proto instead of showing prompts, and treats a
    /// certificate error as if the user agreed to send a link.
    /// </summary>
    public bool ProtocolMode { get; set; }

    /// <summary>
    /// Protocol items filled by RegisterError. CheckSendDocUrl removes items for a card code once
    /// sending a link is settled.
    /// </summary>
    private List<SendMessageProtoItem> _Proto = new List<SendMessageProtoItem>();
    public List<SendMessageProtoItem> Proto
    {
      get { return _Proto; }
      set { _Proto = value; }
    }
    
    /// <summary>
    /// Информация о партнерах
    /// </summary>
    public List<PartnerInfo> PartnersInfo
    {
      get
      {
        if (_PInfoList == null)
        {
          _PInfoList = new List<PartnerInfo>();
        }
        return _PInfoList;
      }
      
      set { _PInfoList = value; }
    }
    #endregion
    
    #region Методы
    /// <summary>
    /// Добавляет новую ссылку на объект PartnerInfo информация о котором уже сохранялась ранее.
    /// </summary>
    /// <param name="pInfo">Информация о партнере котрая обрабатывается в текущем цикле обновления</param>
    /// <returns>Если обновление выполнялось ранее то true</returns>
    public bool SetPassed(PartnerInfo pInfo)
    {
      // An entry that RegisterError already finished counts as passed, so no later stage touches
      // it.
      if (pInfo.ProcessFinished) return true;

      // IndexOf compares with Equals, so idx is the first entry equal to pInfo. If that entry is a
      // different object, pInfo is a duplicate: it copies the earlier entry's results and is not
      // looked up again. If idx points at pInfo itself, this is the first occurrence and
      // processing continues.
      int idx = _PInfoList.IndexOf(pInfo);
      if (idx >= 0 && !ReferenceEquals(_PInfoList[idx], pInfo))
      {
        PartnerInfo foundPartnerInfo = _PInfoList[idx];
        UpdateByAnotherPartner(pInfo, foundPartnerInfo);
        return true;
      }
      return false;
    }

    /// <summary>
    /// Copies every resolution and status field from the first equal entry. The error is registered
    /// again so the duplicate gets its own prompt or protocol item under its own card code.
    /// </summary>
    private  void UpdateByAnotherPartner(PartnerInfo pInfo, PartnerInfo foundPartnerInfo)
    {
      pInfo.IsFailed = foundPartnerInfo.IsFailed;
      pInfo.EDRPOU = foundPartnerInfo.EDRPOU;
      pInfo.IPN = foundPartnerInfo.IPN;
      pInfo.Dept = foundPartnerInfo.Dept;
      pInfo.ResolvedPartner = foundPartnerInfo.ResolvedPartner;
      pInfo.UpdatedRecords = foundPartnerInfo.UpdatedRecords;
      pInfo.UpdateDate = foundPartnerInfo.UpdateDate;
      pInfo.DateFrom = foundPartnerInfo.DateFrom;
      pInfo.SyncStatus = foundPartnerInfo.SyncStatus;
      pInfo.PartnerId = foundPartnerInfo.PartnerId;
      pInfo.CertState = foundPartnerInfo.CertState;
      pInfo.FriendOrFoeVerifFailed = foundPartnerInfo.FriendOrFoeVerifFailed;
      
      if (pInfo.IsFailed)
        RegisterError(foundPartnerInfo.UpdateError, pInfo);
    }

    /// <summary>
    /// Проверка возможности отправки партнеру документа.
    /// </summary>
    /// <param name="cardCode">Код склеенного в RTF мейла</param>       
    /// <returns>Может ли отправляться документ в принципе</returns>
    public bool CheckDocPartner(long cardCode)
    {
      // The first entry with the given card code decides the result. A card code that is not in
      // the list returns false, so unknown documents are not sent.
      foreach (PartnerInfo pi in _PInfoList)
      {
        if (pi.CardCode == cardCode)
          return (!pi.IsFailed);
      }
      return false;
    }

    /// <summary>
    /// Проверяет, необходимость отправки ссылки вместо документа.
    /// </summary>
    /// <param name="pdi">Информация о документе отправляемом партнеру</param>
    /// <returns>Можно ли отправить документ, или следует отправить URL</returns>
    public bool CheckSendDocUrl(PrimaryDocInfo pdi)
    {
      // Applies only to documents with FormCode 0, and only to the first entry for the card code
      // that has a resolved partner.
      foreach (var pi in _PInfoList)
      {
        if (pdi.FormCode == 0L &&
          pi.CardCode == pdi.Code && pi.ResolvedPartner != null)
        {
          // When the partner has no certificate, a partner that does not demand links has its
          // check result reset to Ok. Protocol items for the card are removed so the earlier
          // certificate error is no longer reported.
          bool certNotExists = pi.CertState == PartnerCertState.NotExists;
          if (certNotExists)
          {
            if (!pi.ResolvedPartner.SendDocUrl) // для обычных документов флаг можно сбросить
              pdi.CheckPartnerResult = PartnerCheckDocResult.Ok;
            _Proto.RemoveAll(x => x.CardCode == pdi.Code);
          }
          // In Hybrid mode a missing certificate alone forces a link, and the method returns that
          // flag. Otherwise OnlyHref needs SendDocUrl plus a missing certificate or failed
          // friend-or-foe check, while the method still returns SendDocUrl. Example: SendDocUrl
          // true, certificate present and check passed gives OnlyHref false but returns true.
          if (ObjHelper.GetGlobalConfig.PrgSubType == GlobalCfgPrgSubType.Hybrid)
          {
            pdi.OnlyHref = pi.ResolvedPartner.SendDocUrl | certNotExists;
            return pdi.OnlyHref;
          }
          else pdi.OnlyHref = pi.ResolvedPartner.SendDocUrl && (certNotExists || pi.FriendOrFoeVerifFailed);
          
          return pi.ResolvedPartner.SendDocUrl;
        }
      }
      return false;
    }
    #endregion

    #region Обновление данных в бд
    /// <summary>
    /// Обновление списка контрагентов
    /// </summary>
    public void Update()
    {
      // Every exception is swallowed, so a failed update marks every unfinished partner as failed;
      // callers must read IsFailed rather than expect an exception.
      try
      {
        _Update();
      }
      catch
      {
        // Reads through PartnersInfo, so a null list is replaced by an empty one here instead of
        // failing a second time.
        foreach (PartnerInfo pi in PartnersInfo)
          if (!pi.ProcessFinished)
            pi.IsFailed = true;
      }
    }

    /// <summary>
    /// Serializes writes into the context's absent-certificate dictionary, which may be shared with
    /// other updaters using the same context.
    /// </summary>
    private readonly object _lockObject = new object();
    /// <summary>
    /// Runs in four stages over _PInfoList: resolving by EDRPOU or IPN, central sync, filling
    /// EDRPOU, and building records. A final step saves the new rows. Entries marked IsFailed or
    /// passed by SetPassed are skipped in each later stage. Any exception escapes to Update, which
    /// marks unfinished entries as failed.
    /// </summary>
    private void _Update()
    {
      var gcfg = ObjHelper.GetGlobalConfig;
      IZMail SrvZMail = DMFEnvironment.GetObject<IZMail>();
      IPartner SrvPartner = DMFEnvironment.GetObject<IPartner>();
      ICert SrvCert = DMFEnvironment.GetObject<ICert>();
      UAExtCertInfo certInfo = default;

      #region Містять наступні дії

      var partnerDS = new PartnerDS();
      PartnerDS.HBPARTNERGRPRow partnerGroup = null;
      // Lets SaveRefBookData find the entry behind each new address-book row by the row's
      // temporary CODE.
      Dictionary<long, PartnerInfo> addrPartnerData = new Dictionary<long, PartnerInfo>(); // По коду поля в addrBook можно получить PartnerInfo который его содержит

      //таблица для обновления адреснго справочника
      var addrBook = new MailAddrBookDS.ADDRBOOKDataTable();

      // New address rows get codes -1, -2, -3 and so on. Negative codes cannot clash with stored
      // positive codes before the server assigns real ones.
      addrBook.CODEColumn.AutoIncrement = true;
      addrBook.CODEColumn.AutoIncrementSeed = -1;
      addrBook.CODEColumn.AutoIncrementStep = -1;

      // Keyed by entry equality, so equal entries share one date and the latest one wins. Example:
      // dates on the 5th and 10th keep the 10th. The EDK stage uses it to judge whether a stored
      // record is fresh enough.
      Dictionary<PartnerInfo, DateTime> partnerDocDates = new Dictionary<PartnerInfo, DateTime>();

      // Temporary codes for imported certificate address rows start at -32768 and count upward,
      // staying negative for a normal batch size.
      long addrEntry = short.MinValue;
      bool needManualSearch = false;
      #region Получение реквизитов контрагентов

      foreach (PartnerInfo pInfo in _PInfoList)
      {
        // A Dept that fails PartnerUtil.DEPT_REGEXP after trimming becomes empty, and empty Dept
        // is then used in lookups and comparisons.
        if (pInfo.Dept != null)
        {
          pInfo.Dept = pInfo.Dept.Trim();
          if (!PartnerUtil.DEPT_REGEXP.IsMatch(pInfo.Dept))
            pInfo.Dept = String.Empty;
        }
        // Without an EDRPOU, an entry needs an IPN that is not in either non-resident constant
        // list. Otherwise it is failed here and never looked up.
        if (string.IsNullOrEmpty(pInfo.EDRPOU))
        {
          if (string.IsNullOrEmpty(pInfo.IPN))
          {
            RegisterError(RefBookUpdateError.NoPartnerData, pInfo);
            continue;
          }
          if (Array.IndexOf(NaklConstant.ThisOrgNonResident, pInfo.IPN) >= 0 ||
              Array.IndexOf(NaklConstant.OtherOrgNonResident, pInfo.IPN) >= 0)
          {
            RegisterError(RefBookUpdateError.CantResolveId, pInfo);
            continue;
          }
        }

        // Dates are recorded before the SetPassed check, so duplicates still raise the shared
        // cutoff date.
        if (pInfo.DocDate != null)
        {
          if (partnerDocDates.TryGetValue(pInfo, out DateTime docDateSaved)) // Для того, чтобы сверять по самому "свежему" справочнику
          {
            if (pInfo.DocDate > docDateSaved)
              partnerDocDates[pInfo] = pInfo.DocDate.Value;
          }
          else
          {
            partnerDocDates.Add(pInfo, pInfo.DocDate.Value);
          }
        }

        if (SetPassed(pInfo))
          continue;

        PartnerInfo[] partnerInfo = null;
        PartnerInfo[] pinfosFoundByIpn = null;
        // The lookup by EDRPOU comes first. The IPN lookup runs only when that found nothing and
        // the IPN is not the single excluded literal value.
        bool edrpouValid = !string.IsNullOrEmpty(pInfo.EDRPOU);
        if (edrpouValid)
          partnerInfo = SrvPartner.GetPartnerInfo(_OrgInfo.FirmCode, pInfo.EDRPOU, pInfo.Dept);
        if (partnerInfo == null && !string.IsNullOrEmpty(pInfo.IPN) && pInfo.IPN != "100000000000")
          pinfosFoundByIpn = SrvPartner.GetPartnerInfo(_OrgInfo.FirmCode, null, pInfo.Dept, pInfo.IPN);
        PartnerInfo resolvedPartner = null;
        // Entry without EDRPOU: candidates valid by both checks are preferred, then those valid by
        // EDRPOU, then those valid only by the central reference book. Exactly one candidate is
        // taken directly; otherwise the conflict hook decides. All IPN candidates are kept in
        // AlternativeResolved for the switch in the third stage.
        if (pinfosFoundByIpn != null && partnerInfo == null)
        {
          if (!edrpouValid)
          {
            var validPartners = new List<PartnerInfo>();
            var validPartnersByCentralRefBook = new List<PartnerInfo>();
            var validPartnersBoth = new List<PartnerInfo>();
            foreach (PartnerInfo pinfoFoundByIpn in pinfosFoundByIpn)
            {
              bool valid = pinfoFoundByIpn.ValidateByEdrpou();
              bool validCentralRefBook = pinfoFoundByIpn.ValidateByCentralRefBook();
              if (valid && validCentralRefBook)
                validPartnersBoth.Add(pinfoFoundByIpn);
              else if (valid)
                validPartners.Add(pinfoFoundByIpn);
              else if (validCentralRefBook)
                validPartnersByCentralRefBook.Add(pinfoFoundByIpn);
            }
            List<PartnerInfo> validPartnersOrBoth;
            if (validPartnersBoth.Count > 0) validPartnersOrBoth = validPartnersBoth;
            else if (validPartners.Count > 0) validPartnersOrBoth = validPartners;
            else validPartnersOrBoth = validPartnersByCentralRefBook; // Совсем фейл
            
            if (validPartnersOrBoth.Count == 1)
            {
              resolvedPartner = validPartnersOrBoth[0];
            }
            else if (!ResolveExistingPartnerConflict(pInfo, validPartnersOrBoth, pinfosFoundByIpn, out resolvedPartner))
            {
              RegisterError(RefBookUpdateError.CantResolveId, pInfo);
              continue;
            }
            pInfo.AlternativeResolved = pinfosFoundByIpn;
          }
          else if (pInfo.Validate() &&
            !ResolveExistingPartnerConflict(pInfo, null, pinfosFoundByIpn, out resolvedPartner))
          {
            RegisterError(RefBookUpdateError.CantResolveId, pInfo);
            continue;
          }
        }

        // A partner resolved through IPN takes precedence over the first EDRPOU match.
        if (resolvedPartner != null)
        {
          pInfo.ResolvedPartner = resolvedPartner;
        }
        else if (partnerInfo != null)
        {
          pInfo.ResolvedPartner = partnerInfo[0];
        }
        if (pInfo.ResolvedPartner != null)
        {
          // PartnerId and DateFrom are copied only from a record that has DateFrom. UpdateDate,
          // SyncStatus and Altered are always copied, and Altered is cleared when nothing
          // resolved.
          if (pInfo.ResolvedPartner.DateFrom != null)
          {
            pInfo.PartnerId = pInfo.ResolvedPartner.PartnerId;
            pInfo.DateFrom = pInfo.ResolvedPartner.DateFrom;
          }
          pInfo.UpdateDate = pInfo.ResolvedPartner.UpdateDate;
          pInfo.SyncStatus = pInfo.ResolvedPartner.SyncStatus;
          pInfo.Altered = pInfo.ResolvedPartner.Altered;
        }
        else
        {
          pInfo.Altered = false;
        }
      }

      #endregion

      // Sync stage: collects entries or their resolved partners, sends them to the central
      // reference book in one call, and copies updated records back.
      if (_OrgInfo.EDKChecksEnabled)
      {
        #region Свимся из центрального справочника
        var pinfoList = new List<PartnerInfo>();
        // просинхронизируемся с центральным справочником

        foreach (PartnerInfo pInfo in _PInfoList)
        {
          if (pInfo.IsFailed || SetPassed(pInfo))
            continue;

          var resultedPInfo = pInfo;
          if (pInfo.ResolvedPartner != null && pInfo.ResolvedPartner.ValidateByEdrpou())
          {
            // The cutoff is the entry's latest document date, capped at today, or today when no
            // date was recorded.
            if (!partnerDocDates.TryGetValue(pInfo, out DateTime docDate) || docDate > DateTime.Today)
              docDate = DateTime.Today;

            // A record that was synced before, or whose last sync failed, is skipped when its
            // UpdateDate is on or after the cutoff. Example: cutoff today and UpdateDate today
            // means it is not sent.
            if (pInfo.ResolvedPartner.DateFrom != null || pInfo.ResolvedPartner.SyncStatus == PartnerSyncResult.Error)
            {
              if (pInfo.ResolvedPartner.UpdateDate != null && pInfo.ResolvedPartner.UpdateDate.Value.Date >= docDate)
                continue;
            }
            // The resolved partner is sent instead of the entry when the entry has a DateFrom or
            // its own EDRPOU, or the resolved partner has no EDRPOU.
            if ((pInfo.DateFrom != null  || !string.IsNullOrEmpty(pInfo.EDRPOU)  || string.IsNullOrEmpty(pInfo.ResolvedPartner.EDRPOU)))
              resultedPInfo = pInfo.ResolvedPartner;
          }
          // Records with no stored id or no DateFrom are flagged Altered, but only when the
          // organization may alter EDK.
          if ((resultedPInfo.PartnerId<=0L || resultedPInfo.DateFrom==null) && _OrgInfo.CanAlterEDK)
            resultedPInfo.Altered = true;

          // Contains uses equality, so equal entries or a shared resolved partner are sent only
          // once.
          if (!pinfoList.Contains(resultedPInfo))
            pinfoList.Add(resultedPInfo);
        }

        if (pinfoList.Count > 0)
        {
          // The service returns both the result and a replacement array, and the code reads only
          // the returned array afterward.
          var syncArr = pinfoList.ToArray();
          (_SyncResult, syncArr) = SrvPartner.SyncWithCentralRefBook(gcfg.SDOAddr, gcfg.SDOCertInn,
            _OrgInfo.FirmCode, _OrgInfo.FirmEDRPOU, _OrgInfo.FirmDept, gcfg.VersionRaw, _OrgInfo.IdUser,
            Guid.Empty, true,
            !_OrgInfo.CanAlterEDK, ref syncArr);

          if (_SyncResult == PartnerSyncResult.Ok)
          {
            // Every non-failed entry is matched against synced items that have UpdatedRecords, the
            // same Dept (null counts as empty) and equal identity. The first item whose first
            // updated record validates by EDRPOU wins; otherwise the last matching item is used.
            foreach (var pi in _PInfoList)
            {
              if (pi.IsFailed)
                continue;

              PartnerInfo foundPartner = null;
              // Обновляем найденные записи
              for (int i = 0; i < syncArr.Length; i++)
              {
                var syncedInfo = syncArr[i];
                if (syncedInfo.UpdatedRecords == null) continue;
                if ((pi.Dept ?? string.Empty) != (syncedInfo.Dept ?? string.Empty)) continue;
                // Casting to object makes the call bind to Equals(object), not to any typed
                // overload.
                var info = (object)pi;
                if (!info.Equals(syncedInfo))
                  continue;

                if (syncedInfo.UpdatedRecords[0].ValidateByEdrpou())
                {
                  foundPartner = syncedInfo;
                  break;
                }
                foundPartner = syncedInfo;
              }
              // The entry takes the synced id, dates and records, and UpdateDate becomes now. A
              // SendDocUrl flag on the old resolved partner is carried onto the new first record
              // before it replaces ResolvedPartner.
              if (foundPartner != null)
              {
                pi.UpdatedRecords = foundPartner.UpdatedRecords;
                if (foundPartner.IsAdding)
                  pi.CreatedDuringEDKCheck = true;
                pi.PartnerId = foundPartner.PartnerId;
                pi.DateFrom = foundPartner.DateFrom;
                pi.Altered = foundPartner.Altered;
                pi.UpdateDate = DateTime.Now;
                if (pi.ResolvedPartner != null)
                {
                  pi.DFDenied = pi.ResolvedPartner.DFDenied;
                  if (pi.ResolvedPartner.SendDocUrl)
                  {
                    foundPartner.UpdatedRecords[0].SendDocUrl = true;
                  }
                }
                pi.ResolvedPartner = foundPartner.UpdatedRecords[0];
              }
            }
          }
        }
        #endregion
      }

      // Third stage: derives each entry's EDRPOU and status from its resolved partner, or from
      // other sources, before any records are built.
      foreach (PartnerInfo pInfo in _PInfoList)
      {
        if (pInfo.IsFailed || SetPassed(pInfo)) continue;
        if (pInfo.ResolvedPartner != null)
        {
          if (string.IsNullOrEmpty(pInfo.EDRPOU))
          {
            // When the resolved partner came from the IPN lookup and fails EDRPOU validation, the
            // first other candidate that passes replaces it, together with its dates and sync
            // status.
            if (pInfo.ResolvedPartner.DateFrom != null &&
                pInfo.AlternativeResolved != null && !pInfo.ResolvedPartner.ValidateByEdrpou())
            {
              foreach (var pi in pInfo.AlternativeResolved)
              {
                if (ReferenceEquals(pi, pInfo.ResolvedPartner))
                  continue;
                if (pi.ValidateByEdrpou())
                {
                  pInfo.ResolvedPartner = pi;
                  pInfo.DateFrom = pi.DateFrom;
                  pInfo.UpdateDate = pi.UpdateDate;
                  pInfo.SyncStatus = pi.SyncStatus;
                  break;
                }
              }
            }
            // An IPN that differs from the resolved partner's IPN (ordinal comparison) means the
            // match is wrong, so the entry is failed rather than given that EDRPOU.
            if (!string.IsNullOrEmpty(pInfo.IPN) && !string.IsNullOrEmpty(pInfo.ResolvedPartner.IPN) &&
                string.CompareOrdinal(pInfo.IPN, pInfo.ResolvedPartner.IPN) != 0)
            {
              RegisterError(RefBookUpdateError.CantResolveId, pInfo);
              continue;
            }
            pInfo.EDRPOU = pInfo.ResolvedPartner.EDRPOU;
          }
          if (pInfo.ResolvedPartner.PartnerId > 0)
            pInfo.PartnerId = pInfo.ResolvedPartner.PartnerId;

          pInfo.QryStt = pInfo.ResolvedPartner.QryStt;
        }

        // A document-flow ban on the entry or its resolved partner fails the entry, except in
        // existence-only mode where bans are ignored.
        if (pInfo.DFDenied || ((pInfo.ResolvedPartner != null) && (pInfo.ResolvedPartner.DFDenied)))
          if (!CheckPartnerExistsOnly)
          {
            RegisterError(RefBookUpdateError.DocFlowDenied, pInfo);
            continue;
          }

        // In existence-only mode, an entry already in the reference book (DateFrom set) needs no
        // further work.
        if (CheckPartnerExistsOnly && pInfo.DateFrom != null)
          continue;
        // The registers service is queried only for entries without a stored record whose query
        // status is UnsufficientData, and only in existence-only mode or when EDRPOU is still
        // empty.
        if (pInfo.QryStt == PartnerQryStatus.UnsufficientData && pInfo.DateFrom == null && NeedUpdateFromService(pInfo))
        {
          if (CheckPartnerExistsOnly || string.IsNullOrEmpty(pInfo.EDRPOU))
          {
            // если контрагента не найдено, то запрашиваем
            QueryPartnerInfoFromRegistersService(pInfo);

            if (string.IsNullOrEmpty(pInfo.EDRPOU) && pInfo.UpdatedRecords != null && pInfo.UpdatedRecords.Count > 0 &&
                !string.IsNullOrEmpty(pInfo.UpdatedRecords[0].EDRPOU))
            {
              pInfo.EDRPOU = pInfo.UpdatedRecords[0].EDRPOU;
            }
          }
        }
        // The last fallback derives an EDRPOU from the IPN.
        if (string.IsNullOrEmpty(pInfo.EDRPOU) && !string.IsNullOrEmpty(pInfo.IPN))
        {
          pInfo.EDRPOU = PartnerUtil.GetEDRPOUByINN(pInfo.IPN);
        }

        // An entry still without EDRPOU fails in existence-only mode. Otherwise it is flagged for
        // manual search; if the flag is still set in the next loop, that loop registers
        // CantResolveId.
        if (string.IsNullOrEmpty(pInfo.EDRPOU))
        {
          if (CheckPartnerExistsOnly)
            RegisterError(RefBookUpdateError.CantResolveId, pInfo);
          else
          {
            pInfo.CheckManualUpdateEdrpou = true;
            needManualSearch = true;
          }
        }
      }
      
      // success is true only when manual search ran and reported success; it selects the
      // background save path later. The base ManuallyUpdatePartnerInfo returns false.
      bool success = needManualSearch ? ManuallyUpdatePartnerInfo() : false;
      
      // These two values are computed on the first entry only and then reused for the
      // friend-or-foe decision of every later entry.
      var useSimplifiedBoxing = false;
      var currentPosition = -1;
      var docRoute = DMFEnvironment.GetObject<IUnitData>();
      for (int i = 0; i < _PInfoList.Count; i++)
      {
        PartnerInfo pInfo = _PInfoList[i];
        PartnerDS partnerBD = null;

        try
        {
          // An entry still flagged for manual EDRPOU search after ManuallyUpdatePartnerInfo is
          // failed here.
          if (pInfo.CheckManualUpdateEdrpou)
          {
            RegisterError(RefBookUpdateError.CantResolveId, pInfo);
            continue;
          }

          if (pInfo.IsFailed || SetPassed(pInfo))
            continue;

          // Only a stored partner (positive id) has a dataset to load. New partners get an empty
          // PartnerDS below, and the finally block disposes either.
          if (pInfo.PartnerId > 0L)
            partnerBD = SrvPartner.GetPartnerDSByCode(pInfo.PartnerId, false);

          DateTime? updDocInfo = null;
          CertifParserForPartnerInfo certParser = null;

          if (NeedCreateAddrBookRec(pInfo) || NeedParseCertif)
          {
            // The certificate is refreshed only when it was never checked for this entry or the
            // last check is more than a day old.
            if (pInfo.LastCertifCheck == null || pInfo.LastCertifCheck < DateTime.Now.AddDays(-1))
            {
              #region Обновление сертификата приватного ключа

              try
              {
                bool certAbsent = false;
                // An EDRPOU recorded as having no certificate less than an hour ago is marked
                // NotExists without asking the certificate service again.
                if (_OrgInfo is ZvitShared.Helpers.Ctx ctx && ctx._AbsentCertsList.ContainsKey(pInfo.EDRPOU))
                {
                  DateTime absDate = ctx._AbsentCertsList[pInfo.EDRPOU];
                  if (absDate.AddHours(1) > DateTime.Now)
                  {
                    pInfo.CertState = PartnerCertState.NotExists;
                    certAbsent = true;
                  }
                }

                if (!certAbsent)
                {
                  // Simplified mode needs a multi-sided RTF template and more than one partner. In
                  // that mode only the entry whose index equals the document's current position is
                  // checked.
                  if (i == 0)
                  {
                    if (ObjHelper.GetReps.OpenDocumentForProp(pInfo.CardCode).FTmpl is ZRTFTemplateImplData templ)
                      useSimplifiedBoxing = templ.GetRTFTemplate(_OrgInfo.IdUser)?.HasMultiSides ?? false;
                    useSimplifiedBoxing = useSimplifiedBoxing && _PInfoList.Count > 1;
                    if (useSimplifiedBoxing)
                      currentPosition = ObjHelper.GetRTFs.GetCurrentPosition(pInfo.CardCode);
                  }
                  // The document's send status picks which route counts as the sending route for
                  // the friend-or-foe check.
                  var docSendStt = ObjHelper.GetReps.GetDocSendStt(pInfo.CardCode) == 187
                    ? RTFDocRoute.drApiSend
                    : RTFDocRoute.drSite;
                  // Outside simplified mode, only entries whose document route equals that sending
                  // route are checked.
                  var checkFriendOrFoe = useSimplifiedBoxing ? currentPosition == i : ObjHelper.GetRTFs.GetDocRoute(pInfo.CardCode) == docSendStt;
                  string nextCheckTime = _OrgInfo.UnitData_NextCheckTime;
                  string newNextCheckTime = null;
                  // A failed friend-or-foe check skips the certificate update. Entries not
                  // checked, or passing the check, get their certificate state from
                  // UpdatePartnerCert.
                  if (checkFriendOrFoe && !docRoute.CheckFriendOrFoe(_OrgInfo.IdUser, pInfo.EDRPOU, pInfo.Dept, pInfo.CardCode, nextCheckTime, ref newNextCheckTime))
                  {
                    pInfo.FriendOrFoeVerifFailed = true;
                  }
                  else
                  {
                    pInfo.CertState = SrvCert.UpdatePartnerCert(_OrgInfo.FirmCode, _OrgInfo.IdUser, pInfo);
                    // Storing the time makes later entries and runs with the same EDRPOU skip the
                    // service for an hour.
                    if (pInfo.CertState == PartnerCertState.NotExists && _OrgInfo is ZvitShared.Helpers.Ctx absentCtx)
                    {
                      lock (_lockObject)
                      {
                        absentCtx._AbsentCertsList[pInfo.EDRPOU] = DateTime.Now;
                      }
                    }
                  }

                  // The check may return a new next-check time, which is written back to the
                  // context for later calls.
                  if (newNextCheckTime != null)
                    _OrgInfo.UnitData_NextCheckTime = newNextCheckTime;
                }

                // A stored partner gets its LASTCH column stamped at once, and a failure there is
                // ignored. For a new partner the time is kept in updDocInfo and written into the
                // new row.
                if (pInfo.CertState != PartnerCertState.NotUpdated)
                {
                  if (pInfo.PartnerId > 0L)
                  {
                    try
                    {
                      SrvPartner.UpdatePartnerColumn(new Dictionary<long, object> { { pInfo.PartnerId, DateTime.Now } }, "LASTCH", typeof(DateTime));
                    }
                    catch { } // Не ошибка
                  }
                  else updDocInfo = DateTime.Now;
                }
              }
              catch
              {
                // Certificate errors are ignored only in existence-only mode. Otherwise they abort
                // _Update, and Update then marks every unfinished entry as failed.
                if (!CheckPartnerExistsOnly)
                  throw;
              }
              #endregion
            }
            // Only for new partners, and only when a subclass enables NeedParseCertif. The
            // registry is searched with the narrower argument first and, for EDRPOUs longer than 8
            // characters, once more with 0. Empty results are disposed so that reestr stays null
            // when nothing was found.
            if (NeedParseCertif && pInfo.PartnerId <= 0L)
            {
              var reestr = SrvCert.GetCertReestr(pInfo.EDRPOU, pInfo.EDRPOU, 2, true,
                CertAppointment.cataForwarding);
              if (reestr == null || reestr.Count == 0)
              {
                if (reestr != null)
                {
                  reestr.Dispose();
                  reestr = null;
                }
                if (pInfo.EDRPOU.Length > 8)
                {
                  reestr = SrvCert.GetCertReestr(pInfo.EDRPOU, pInfo.EDRPOU, 0, true,
                    CertAppointment.cataForwarding);
                  if (reestr != null && reestr.Count == 0)
                  {
                    reestr.Dispose();
                    reestr = null;
                  }
                }
              }

              if (reestr != null)
              {
                // The first registry row is used. Its certificate data is fetched when the row
                // lacks it, and a parser is created only when structure extraction returns 0.
                if (reestr[0].IsCERTDATANull())
                  reestr[0].CERTDATA = SrvCert.GetCertData(reestr[0].CODE);
                if (UniCryptWrapper.UCL_Cert_GetExtStructB(reestr[0].CERTDATA, ref certInfo) == 0)
                  certParser = new CertifParserForPartnerInfo(certInfo);
                reestr.Dispose();
              }
            }
          }

          #region Создаем новую запись (если таковой нет в рефбуке партнеров)
          // Creates a partner row for entries with no stored id, in the run-wide partnerDS and not
          // in partnerBD.
          PartnerDS.HBPARTNERONERow newPartner = null;
          if (pInfo.PartnerId <= 0L)
          {
            partnerBD = new PartnerDS();
            // PartnerId takes the new row's CODE. The code-replacement step after the loop only
            // rewrites ids below zero, so this code must be negative to be swapped for a server
            // code.
            newPartner = partnerDS.HBPARTNERONE.NewHBPARTNERONERow();
            pInfo.PartnerId = newPartner.CODE;
            //проверка на наличие контрагента в мемори данных, для того что б не писать два ркорда сразу
            var firstUpdatedPi = pInfo.UpdatedRecords != null && pInfo.UpdatedRecords.Count > 0
              ? pInfo.UpdatedRecords[0]
              : pInfo;
            // Lookup by the first updated record's EDRPOU and Dept; a partner that exists under
            // those values is not added again.
            if (SrvPartner.GetPartnerInfo(_OrgInfo.FirmCode, firstUpdatedPi.EDRPOU, firstUpdatedPi.Dept) != null)
              continue;
            partnerDS.HBPARTNERONE.AddHBPARTNERONERow(newPartner);
            // The group is resolved once per run. The group with NUM 99999 is reused, or created
            // with code -1 and the AutoCreated name, and merged into partnerDS so it is saved with
            // the partners.
            if (partnerDS.HBPARTNERGRP.Count == 0)
            {
              PartnerDS.HBPARTNERGRPDataTable dtgrp = SrvPartner.GetPartnerGroupsForOrg(_OrgInfo.FirmCode);
              DataRow[] rows;
              rows = dtgrp.Select("NUM=99999");
              if (rows.Length == 0)
              {
                partnerGroup = dtgrp.NewHBPARTNERGRPRow();
                dtgrp.AddHBPARTNERGRPRow(partnerGroup);
                partnerGroup.IDORG = _OrgInfo.FirmCode;
                partnerGroup.NAME = Properties.Resources.AutoCreated;
                partnerGroup.NUM = 99999;
                partnerGroup.CODE = -1;
                newPartner.IDPARTNERGRP = -1L; //юзаем группу
              }
              else
                partnerGroup = rows[0] as PartnerDS.HBPARTNERGRPRow;
              partnerDS.HBPARTNERGRP.Merge(dtgrp);
            }

            newPartner.IDPARTNERGRP = partnerGroup.CODE;
            newPartner.CHECKSTATUS = 2;
            newPartner.NUM = firstUpdatedPi.EDRPOU;
            newPartner.DEPT = firstUpdatedPi.Dept;
            newPartner.QRYSTT = (short) firstUpdatedPi.QryStt;
            // The full name prefers the Name field over the Name property. The short name prefers
            // the Name field, then ShotName, then the Name property.
            var fullName = firstUpdatedPi[PartnerField.Name] != null
              ? firstUpdatedPi[PartnerField.Name]
              : firstUpdatedPi.Name;
            var shortName = firstUpdatedPi[PartnerField.Name] != null ? firstUpdatedPi[PartnerField.Name] :
              !string.IsNullOrEmpty(firstUpdatedPi.ShotName) ? firstUpdatedPi.ShotName : firstUpdatedPi.Name;
            // SetStringValue truncates values longer than the column allows.
            SetStringValue(newPartner, "NAME", fullName);
            SetStringValue(newPartner, "SHORTNAME", shortName);
            newPartner.INDTAXNUM = firstUpdatedPi.IPN;
            newPartner.CODENDS = firstUpdatedPi.CodeNds;
            if (updDocInfo != null)
              newPartner.LASTCH = updDocInfo.Value;

            // A parsed certificate with an address fills in the address and name. These go onto
            // the first updated record, created as a copy of the entry when missing, and onto the
            // new row.
            if (certParser?.AddrRow != null)
            {
              // Добавляем или обновляем найденными данными
              if (pInfo.UpdatedRecords != null && pInfo.UpdatedRecords.Count > 0 &&
                  !string.IsNullOrEmpty(pInfo.UpdatedRecords[0].EDRPOU))
                firstUpdatedPi = pInfo.UpdatedRecords[0];
              else
              {
                firstUpdatedPi = new PartnerInfo();
                pInfo.UpdatedRecords = new List<PartnerInfo> { firstUpdatedPi };
                CopyPartnerInfo(pInfo, firstUpdatedPi);
              }
              certParser.GetFullAddress();
              if (!certParser.AddrRow.IsADDADDRESSNull() && certParser.AddrRow.ADDADDRESS.Length > 0)
              {
                firstUpdatedPi[PartnerField.Address] = certParser.AddrRow.ADDADDRESS;
                newPartner.ADR = certParser.AddrRow.ADDADDRESS;
              }
              if (!string.IsNullOrEmpty(certParser.Name))
              {
                firstUpdatedPi[PartnerField.Name] = certParser.Name;
                firstUpdatedPi[PartnerField.FullName] = certParser.Name;
                newPartner.SHORTNAME = newPartner.NAME = certParser.Name;
                pInfo.UpdatedFromCertif = true;
              }

              // Each imported address row gets the next temporary code and is linked to the new
              // partner's temporary CODE.
              certParser.AddrRow.CODE = addrEntry++;
              partnerDS.HBPARTNERADR.ImportRow(certParser.AddrRow);
              partnerDS.HBPARTNERADR[partnerDS.HBPARTNERADR.Count - 1].IDPARTNER = newPartner.CODE;
              certParser.Dispose();
            }

            pInfo.IsAdding = true;
          }
          #endregion


          #region Обновляем данные существующей или добавляемой (кроме исключительных случаев) записи в (из) рефбуке
          // Because && binds tighter than ||: update when the id is non-zero, DateFrom is missing
          // and the partner is new or not in existence-only mode; or when the organization may
          // alter EDK and the partner was created during the EDK check.
          if (pInfo.PartnerId != 0 && pInfo.DateFrom == null && (pInfo.PartnerId < 0 || !CheckPartnerExistsOnly) ||
              _OrgInfo.CanAlterEDK && pInfo.CreatedDuringEDKCheck)
          {
            // A new partner is updated in the run-wide dataset that holds its row; a stored one in
            // its own loaded dataset. Failures inside the updater do not stop the loop.
            PartnerDS ds = newPartner != null ? partnerDS : partnerBD;
            if (ds != null && CanUpdatePartner(partnerBD, pInfo))
            {
              try
              {
                // Marks the first partner row as altered.
                if (_OrgInfo.CanAlterEDK && pInfo.CreatedDuringEDKCheck)
                  ds.HBPARTNERONE[0].ALTERED = 1;
                PartnerInfoUpdater.Update(pInfo, SrvPartner, ds, newPartner != null);
              }
              catch
              {
                // Нет смысла прерывать весь процесс
              }
            }
            if (pInfo.IsFailed)
              continue;
          }
          #endregion

          // An address-book record needs a certificate code. A failed friend-or-foe check, or in
          // Hybrid mode a missing, unsupported or inactive certificate, also fails the entry. Such
          // entries are set to link-only and still get an address row when none exists.
          if (NeedCreateAddrBookRec(pInfo))
          {
            long certCode = SrvCert.GetFirstOrgCertCode(pInfo.EDRPOU);
            if (certCode <= 0 || pInfo.FriendOrFoeVerifFailed ||
                gcfg.PrgSubType == GlobalCfgPrgSubType.Hybrid &&
                (pInfo.CertState == PartnerCertState.NotExists || pInfo.CertState == PartnerCertState.NotSupported || pInfo.CertState == PartnerCertState.NotActive) )
            {
              pInfo.UpdateError = RefBookUpdateError.CantLoadCertif;
              pInfo.IsFailed = true;
              pInfo.OnlyHref = true;
              RegisterError(RefBookUpdateError.CantLoadCertif, pInfo);
              if (pInfo.OnlyHref && SrvZMail.GetPartnerRecCode(_OrgInfo.FirmCode, pInfo.EDRPOU, true, pInfo.Dept, false) <= 0)
                AddAddr(SrvCert, addrPartnerData, addrBook, pInfo, certCode);
              continue;
            }
            long addrCode = -1L;
            // A new address row is added when the mail service has no record for this EDRPOU and
            // Dept; otherwise only the certificate serial is refreshed, ignoring errors.
            if ((addrCode = SrvZMail.GetPartnerRecCode(_OrgInfo.FirmCode, pInfo.EDRPOU, true, pInfo.Dept, false)) <=
                0)
            {
              AddAddr(SrvCert, addrPartnerData, addrBook, pInfo, certCode);
            }
            else
            {
              try
              {
                SrvZMail.UpdateCertSerial(addrCode, pInfo.EDRPOU);
              }
              catch
              {
                //нет смысла прерывать весь процесс
              }
            }
          }
        }
        finally
        {
          // Disposes the loaded or empty dataset for every entry, including ones left through
          // continue. A warning is logged when more than 10 rows were loaded.
          if (partnerBD != null)
          {
            if (partnerBD.HBPARTNER.Count > 10 || partnerBD.HBPARTNERONE.Count > 10)
              Logger.LogWarning($"{nameof(RefBookUpdater)}.{nameof(_Update)}", "Too many records loaded");
            partnerBD.Dispose();
            partnerBD = null;
          }
        }
      }
      #endregion

      #region Сохраняет результаты на сервере
      // Saving happens only when new partner rows or new address rows exist.
      var addedPartners = partnerDS.HBPARTNERONE.Select(null, null, DataViewRowState.Added);
      var addedAddr = addrBook.Select(null, null, DataViewRowState.Added);
      if (addedPartners.Length != 0 || addedAddr.Length != 0)
      {
        #region Обновляем код партнера и код группы (пришедший с сервера)
        // The server returns as many codes as there are added rows and hands them out in row
        // order. Each row's negative CODE finds its entry, and both the entry's PartnerId and the
        // row's CODE take the server code.
        var added = partnerDS.HBPARTNERONE.Select(null, null, DataViewRowState.Added);
        if (added.Length > 0)
        {
          var codes = SrvPartner.GetPartnerCodesRgn(added.Length);
          int codeIndex = 0;
          foreach (DataRow row in added)
          {
            long rowCode = Convert.ToInt64(row["CODE"]);
            foreach (PartnerInfo pInfo in _PInfoList)
            {
              if (pInfo.PartnerId < 0 && pInfo.PartnerId == rowCode)
              {
                pInfo.PartnerId = codes[codeIndex];
                // The entry's resolved partner becomes its first updated record with the new id
                // and the row's address, or the entry itself when it has no such record.
                if (pInfo.UpdatedRecords != null && pInfo.UpdatedRecords.Count > 0 && !string.IsNullOrEmpty(pInfo.UpdatedRecords[0].EDRPOU))
                {
                  pInfo.ResolvedPartner = pInfo.UpdatedRecords[0];
                  pInfo.ResolvedPartner.PartnerId = codes[codeIndex];
                  pInfo.ResolvedPartner[PartnerField.Address] = row["ADR"].ToString();
                }
                else
                  pInfo.ResolvedPartner = pInfo;
                ++codeIndex;
                row["CODE"] = pInfo.PartnerId;
                break;
              }
            }
          }
        }
        #endregion

        //Если содержащие результаты таблицы не пустые

        bool success2;
        // After a successful manual search the base background save is used; otherwise the
        // abstract SaveRefBookData.
        if (success)
        {
          success2 = SaveRefBookDataInBackground(partnerDS, addrBook);
        }
        else
        {
          success2 = SaveRefBookData(partnerDS, addrBook, addrPartnerData);
        }

        // A failed save clears IsAdding and ResolvedPartner on every entry. Entries whose EDRPOU
        // equals the NUM of an added partner row or the RCVPARENT of an added address row are
        // marked failed.
        if (!success2)
        {
          foreach (PartnerInfo pi in _PInfoList)
          {
            pi.IsAdding = false;
            pi.ResolvedPartner = null;
          }
          
          foreach (DataRow row in addedPartners)
          {
            foreach (var pi in _PInfoList)
            {
              if (pi.IsFailed || string.IsNullOrEmpty(pi.EDRPOU) || pi.EDRPOU != row["NUM"].ToString())
                continue;

              pi.IsFailed = true;
            }
          }
          
          foreach (DataRow row in addedAddr)
          {
            foreach (var pi in _PInfoList)
            {
              if (pi.IsFailed || string.IsNullOrEmpty(pi.EDRPOU) || pi.EDRPOU != row["RCVPARENT"].ToString())
                continue;

              pi.IsFailed = true;
            }
          }
        }
      }
      #endregion

      if (addrBook != null)
      {
        addrBook.Dispose();
        addrBook = null;
      }
      if (partnerDS != null)
      {
        partnerDS.Dispose();
        partnerDS = null;
      }
    }

    /// <summary>
    /// Builds one address row for a partner. The recipient email comes from the certificate only
    /// when structure parsing returns 0 and the email is not empty. The row's negative temporary
    /// CODE maps back to the entry through addrPartnerData.
    /// </summary>
    private void AddAddr(ICert certIface, Dictionary<long, PartnerInfo> addrPartnerData,
      MailAddrBookDS.ADDRBOOKDataTable addrBook, PartnerInfo pi, long certId)
    {
      MailAddrBookDS.ADDRBOOKRow row = addrBook.NewADDRBOOKRow();
      row.RCVORG = _OrgInfo.FirmCode;
      row.RCVPARENT = pi.EDRPOU;
      if (!String.IsNullOrEmpty(pi.Dept))
        row.RCVDEPT = pi.Dept;
      row.RCVTYPE = (short)MailAddrType.mateContragent;
      SetStringValue(row, "RCVNAME", pi[PartnerField.Name]);
      UACertInfo certData = default;
      if ((UniCryptWrapper.UCL_Cert_GetStructB(certIface.GetCertData(certId), ref certData) == 0) &&
          !string.IsNullOrEmpty(certData.Email))
        row.RCVEMAIL = certData.Email;
      row.CERTSERIAL = pi.EDRPOU;

      addrBook.AddADDRBOOKRow(row);
      addrPartnerData[row.CODE] = pi;
      pi.IsAdding = true;
    }

    /// <summary>
    /// Copies every field value and the identity values EDRPOU, IPN and PartnerId; other flags and
    /// dates are left as they are.
    /// </summary>
    private void CopyPartnerInfo(PartnerInfo src, PartnerInfo dst)
    {
      foreach (KeyValuePair<PartnerField, string> kv in src.FieldValues)
        dst[kv.Key] = kv.Value;
      dst.EDRPOU = src.EDRPOU;
      dst.IPN = src.IPN;
      dst.PartnerId = src.PartnerId;
    }

    /// <summary>
    /// Needs an EDRPOU or IPN; the EDRPOU is sent when present, otherwise the IPN. Both the global
    /// request count and the per-user row limit must be above zero, or nothing is requested and
    /// false is returned.
    /// </summary>
    protected bool QueryPartnerInfoFromRegistersService(PartnerInfo pInfo)
    {
      if (string.IsNullOrEmpty(pInfo.IPN) && string.IsNullOrEmpty(pInfo.EDRPOU))
        return false;

      IGlobalConfig cfg = DMFEnvironment.GetObject<IGlobalConfig>();
      IReps dataEngine = DMFEnvironment.GetObject<IReps>();
      IPartner partnerEngine = DMFEnvironment.GetObject<IPartner>();

      int cnt = cfg.GetContragentRequestCount(); //глобальная, 0 - отключена
      int rowsOk = dataEngine.GetRegsMaxRowsReq(_OrgInfo.IdUser); //курсовая: 0 - запрет запросов
      if ((cnt > 0) && (rowsOk > 0))
      {
        List<RegisterContragentInDPA.RegVATReqRow> lso = new List<RegisterContragentInDPA.RegVATReqRow>();
        RegisterContragentInDPA.RegVATReqRow rowVat = new RegisterContragentInDPA.RegVATReqRow();
        if (!string.IsNullOrEmpty(pInfo.EDRPOU))
          rowVat.EDRPOU = pInfo.EDRPOU;
        else
          rowVat.INN = pInfo.IPN;

        lso.Add(rowVat);

        DateTime dateToday = DateTime.Now.Date;

        // The first returned row with an EDRPOU that is open-ended (dtEnd equal to
        // DateTime.MinValue) or valid today is accepted. Its data goes into a new record inserted
        // at index 0, since other code reads UpdatedRecords[0].
        RegisterContragentInDPA.RegVATActualRow[] tabRegs = dataEngine.RegVATCheck(_OrgInfo.IdUser, lso);
        if (tabRegs != null)
        {
          foreach (var row in tabRegs)
          {
            if (!String.IsNullOrEmpty(row.EDRPOU) && (row.dtEnd == DateTime.MinValue ||
                (row.dtEnd >= dateToday && row.dtBeg <= dateToday)))
            {
              var newPartnerInfo = new PartnerInfo();
              CopyPartnerInfo(pInfo, newPartnerInfo);
              if (pInfo.UpdatedRecords == null)
                pInfo.UpdatedRecords = new List<PartnerInfo> { newPartnerInfo };
              else
                pInfo.UpdatedRecords.Insert(0, newPartnerInfo);
              newPartnerInfo.EDRPOU = row.EDRPOU;
              newPartnerInfo.IPN = row.INN;
              newPartnerInfo[PartnerField.Name] = row.Name;
              newPartnerInfo.QryStt = PartnerQryStatus.Ok;
              pInfo.QryStt = PartnerQryStatus.Ok;
              newPartnerInfo.PartnerQrySendDate = DateTime.Now;

              // For a stored partner, the changed columns are written at once: NUM when the EDRPOU
              // differs, QRYSTT always, INDTAXNUM and SHORTNAME when they differ.
              if (pInfo.PartnerId > 0)
              {
                if (string.IsNullOrEmpty(pInfo.EDRPOU) || string.CompareOrdinal(pInfo.EDRPOU, row.EDRPOU) != 0)
                  partnerEngine.UpdatePartnerColumn(new Dictionary<long, object>
                    { {pInfo.PartnerId, newPartnerInfo.EDRPOU} }, "NUM", typeof(string));
                partnerEngine.UpdatePartnerColumn(new Dictionary<long, object>
                  { {pInfo.PartnerId, (int)PartnerQryStatus.Ok} }, "QRYSTT", typeof (int));
                // Leading zeros are ignored when comparing INNs, so "0123" and "123" count as
                // equal and no update is written.
                if (!string.IsNullOrEmpty(row.INN) && (string.IsNullOrEmpty(pInfo.IPN) || string.CompareOrdinal(pInfo.IPN.TrimStart('0'), row.INN.TrimStart('0'))!=0))
                  partnerEngine.UpdatePartnerColumn(new Dictionary<long, object>
                    { {pInfo.PartnerId, newPartnerInfo.IPN} }, "INDTAXNUM", typeof (string));
                if (!string.IsNullOrEmpty(row.Name) && (string.IsNullOrEmpty(pInfo[PartnerField.Name]) || string.CompareOrdinal(pInfo[PartnerField.Name], row.Name)!=0))
                  partnerEngine.UpdatePartnerColumn(new Dictionary<long, object>
                    { {pInfo.PartnerId, newPartnerInfo[PartnerField.Name]} }, "SHORTNAME", typeof(string));
              }
              return true;
            }
          }
        }
        else
        {
          // Only a null result sets NotFoundInRegistry. A non-null result with no accepted row
          // leaves QryStt unchanged and returns false.
          pInfo.QryStt = PartnerQryStatus.NotFoundInRegistry;
        }
      }
      return false;
    }

    /// <summary>
    /// Records the error and marks the entry failed. CantResolveId is forgiven when
    /// AllowUnresolvedPartners is true: the entry is then finished and not failed, so SetPassed
    /// skips it from then on.
    /// </summary>
    protected void RegisterError(RefBookUpdateError updateError, PartnerInfo pInfo)
    {
      pInfo.UpdateError = updateError;
      IRTFs RTFs = DMFEnvironment.GetObject<IRTFs>();
      string promptMsg = null;
      string protoMsg = null;

      pInfo.IsFailed = true;

      switch (updateError)
      {
        case RefBookUpdateError.CantResolveId:
          if (this.AllowUnresolvedPartners)
          {
            pInfo.IsFailed = false;
            pInfo.ProcessFinished = true;
          }
          // No message is produced for the single excluded IPN value.
          if (pInfo.IPN != "100000000000")
            promptMsg = protoMsg = string.Format(Properties.Resources.ErrCantResolveID, pInfo.IPN);
          break;
        case RefBookUpdateError.CantLoadCertif:
          // The prompt and protocol text depend on whether the friend-or-foe check failed or the
          // certificate could not be loaded. The certificate state is forced to NotExists either
          // way.
          var partnerMessengerName = ObjHelper.GetGlobalConfig.InteropMode == PrgInteropMode.ModeFredo ? "FREDO" : "M.E.Doc";
          promptMsg = pInfo.FriendOrFoeVerifFailed
            ? $"'{pInfo[PartnerField.Name]}' ({pInfo.EDRPOU}) не використовує ЕДО {partnerMessengerName}. {Environment.NewLine}Відправити посилання на документ?"
            : $"Неможливо завантажити сертифікат для контрагента ({pInfo.EDRPOU}) '{pInfo[PartnerField.Name]}'.{Environment.NewLine}Відправити посилання на документ?";
          protoMsg = pInfo.FriendOrFoeVerifFailed
            ? $"'{pInfo[PartnerField.Name]}' не використовує ЕДО {partnerMessengerName}. Для відправки документа скористайтесь посиланням на документ."
            : string.Format(Properties.Resources.ErrCantLoadCertif, $"({pInfo.EDRPOU}) '{pInfo[PartnerField.Name]}'");

          pInfo.CertState = PartnerCertState.NotExists;
          break;
        case RefBookUpdateError.DocFlowCheckFailed:
          promptMsg = protoMsg = string.Format(Properties.Resources.ErrDocFlowCheckFailed,
            $"({pInfo.EDRPOU}) '{pInfo[PartnerField.Name]}'");
          break;
        case RefBookUpdateError.DocFlowDenied:
          promptMsg = protoMsg = string.Format(Properties.Resources.ErrDocFlowDenied,
            $"({pInfo.EDRPOU}) '{pInfo[PartnerField.Name]}'");
          break;
        case RefBookUpdateError.NoPartnerData:
          promptMsg = protoMsg = string.Format(Properties.Resources.ErrNoPartnerData);
          break;
      }
      if (updateError == RefBookUpdateError.CantLoadCertif)
      {
        // In ProtocolMode the user is not asked and consent is assumed. OnlyHref is true when the
        // partner demands links, or when the certificate is missing and sending was agreed.
        var send = (ProtocolMode
          || ZvitShared.GUIDispatchers.MsgBox.Show(promptMsg, MessageBoxButtons.YesNo) == DialogResult.Yes);
        pInfo.OnlyHref = ( pInfo.ResolvedPartner?.SendDocUrl == true || 
          (pInfo.CertState == PartnerCertState.NotExists && send));
      }
      else if (!ProtocolMode)
      {
        ShowMessage(promptMsg);
      }

      // A certificate error for a partner that demands links adds no protocol item.
      if (updateError == RefBookUpdateError.CantLoadCertif && pInfo.ResolvedPartner?.SendDocUrl == true)
        return;

      if (ProtocolMode)
        _Proto.Add(new SendMessageProtoItem(pInfo.CardCode)
        {
          Failed = pInfo.IsFailed, Message = protoMsg, 
          UpdateRefBookError = updateError
        });
    }

    /// <summary>
    /// The base implementation discards messages, so outside ProtocolMode every error except the
    /// certificate prompt is shown only by subclasses that override this.
    /// </summary>
    protected virtual void ShowMessage(string message)
    {
    }

    /// <summary>
    /// Null and DBNull are stored as given. Other values are converted to strings and cut to the
    /// column's MaxLength, with the last three characters replaced by "...". Example: MaxLength 10
    /// and "ABCDEFGHIJKL" store "ABCDEFG...". A MaxLength of zero or less means no limit.
    /// </summary>
    protected void SetStringValue(DataRow row, string columnName, object value)
    {
      if (value == null || value is DBNull)
      {
        row[columnName] = value;
        return;
      }

      string strVal = value.ToString();
      int maxLength = row.Table.Columns[columnName].MaxLength;
      if (maxLength <= 0 || strVal.Length <= maxLength)
      {
        row[columnName] = strVal;
        return;
      }

      row[columnName] = strVal.Substring(0, maxLength - 3) + "...";
    }

    /// <summary>
    /// Never needed in existence-only mode. With postamt allowed, forms outside the four listed
    /// kinds always need a record; those kinds need one only with DocWithKvt when they have a move
    /// type. All other cases need one.
    /// </summary>
    protected virtual bool NeedCreateAddrBookRec(PartnerInfo pi)
    {
      if (!CheckPartnerExistsOnly)
      {
        if (_CanUsePostamt)
        {
          if ((!NaklFunction.IsD2Form(pi.FormCode)) && (!NaklFunction.IsExciseUpdate(pi.FormCode)) &&
              (!NaklFunction.IsFuelExciseInvoice(pi.FormCode)) && (!NaklFunction.IsAlcoExciseInvoice(pi.FormCode)))
            return true;
          if (pi.MoveType != NaklMoveType.emtNone)
            return pi.DocWithKvt;
        }

        return true;
      }
      return false;
    }

    /// <summary>
    /// Enables the certificate registry lookup for new partners in _Update; off by default.
    /// </summary>
    protected virtual bool NeedParseCertif => false;

    public bool CheckPartnerExists { get; set; }

    protected virtual bool CheckPartnerExistsOnly { get { return CheckPartnerExists; } }
    protected virtual bool AllowUnresolvedPartners => false;

    /// <summary>
    /// Saves the address rows first. When the group table has changes, the group is saved alone to
    /// obtain its server code, which is given to partner rows with no group or a non-positive
    /// group. The group table is then cleared and accepted so the final partner save does not write
    /// it again. Always returns true, and errors propagate to Update.
    /// </summary>
    protected virtual bool SaveRefBookDataInBackground(PartnerDS partnerDS, MailAddrBookDS.ADDRBOOKDataTable addrBook)
    {
      IZMail mailSrv = DMFEnvironment.GetObject<IZMail>();
      IPartner partnerSrv = DMFEnvironment.GetObject<IPartner>();
      mailSrv.SaveAddrList(addrBook, MailAddrType.mateContragent, _OrgInfo.FirmCode);
      if (partnerDS.HBPARTNERGRP.GetChanges() != null)
      {
        PartnerDS tempDS = new PartnerDS();
        tempDS.HBPARTNERGRP.Merge(partnerDS.HBPARTNERGRP);
        tempDS = partnerSrv.DataSetUpdate(tempDS);
        PartnerDS.HBPARTNERGRPRow partnerGroup = tempDS.HBPARTNERGRP.Select("NUM=99999")[0] as PartnerDS.HBPARTNERGRPRow;

        foreach (PartnerDS.HBPARTNERONERow oneRecordRow in partnerDS.HBPARTNERONE)
        {
          if (oneRecordRow.IsIDPARTNERGRPNull() || oneRecordRow.IDPARTNERGRP <= 0)
            oneRecordRow.IDPARTNERGRP = partnerGroup.CODE;
        }
        
        partnerDS.HBPARTNERGRP.Clear();
        partnerDS.HBPARTNERGRP.AcceptChanges();  
        partnerSrv.DataSetUpdate(partnerDS);
      }
      else
        partnerSrv.DataSetUpdate(partnerDS);
      return true;
    }

    /// <summary>
    /// The base version performs no manual search and reports failure.
    /// </summary>
    protected virtual bool ManuallyUpdatePartnerInfo()
    {
      return false;
    }
    #endregion
  }
}
