/*
 * Imports four kinds of XML files, each from its own directory and picked by a name pattern.
 * Partner and material files are imported one by one through HelperImport.ImportCommonItem;
 * invoice and protocol files are first grouped by QuavilorImportHelper into complexes, built with
 * the help of two QuavilorRepository instances created fresh in each Run over the bill and
 * protocol directories. Order matters: partners and materials come first, invoice complexes are
 * imported with only the bill repository, protocol complexes with both, and MoveToArchive is then
 * called on both repositories. Progress counts files, so a complex advances it by its FilesCount.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ZvitInterface;
using ZvitInterface.CustomImport;
using ZvitInterface.CustomImport.Quavilor;
using ZvitShared.AutomaticProcessing;
using ZvitShared.AutomaticProcessing.Processors;
using ZvitShared.AutomaticProcessing.Settings;
using ZvitShared.Helpers;
using ZvitShared.Helpers.QuavilorImport;
using ZvitShared.MailFiltering;
using ZvitShared.Mechanics.AutomaticProcessing.Settings;

namespace ZvitShared.Mechanics.AutomaticProcessing.Processors;

internal class AutoImportFromQuavilor : IAutoProcItem
{
    /// <summary>
    /// LogEnumName returns this fixed value.
    /// </summary>
    private readonly LogEnum _LogeEnumName = LogEnum.AutomaticImportQuavilor;

    private List<IMailRcvModifiedItem> _ModifiedDocs = new();
    public event EventHandler<AutoProcessLoggerEventArgs> LoggerEvent;
    public event EventHandler<AutoProcessLoggerEventArgs> StatusEvent;
    public event EventHandler<ProgressEventArgs> ProgressEvent;

    public LogEnum LogEnumName
    {
        get => _LogeEnumName;
        set => value = LogEnumName;
    }

    public List<IMailRcvModifiedItem> ModifiedDocs
    {
        get => _ModifiedDocs;
        set => _ModifiedDocs = value;
    }

    public AutoProcItemSettBase Settings => _Sett;
    public Type MonitorType => _MonitorType;
    public bool NeedRefreshMonitor => true;

    private Type _MonitorType;
    private Ctx _Ctx;
    private AutoImportFromQuavilorSetting _Sett;
    /// <summary>
    /// These counters are in files, not complexes, and only AddToProcessedFilesCount advances the
    /// processed and imported ones.
    /// </summary>
    private int _ProcessedDocsCount;
    private int _AllDocsCount;
    private int _ImportedDocsCount;

    //репозитории документов
    private QuavilorRepository _BillRepository;
    /// <summary>
    /// Both repositories are assigned in Run and stay null until then.
    /// </summary>
    private QuavilorRepository _ProtocolRepository;
        
    public void InitAfterCreate(Type monitorType, AutoProcItemSettBase sett, Ctx context)
    {
        _MonitorType = monitorType;
        _Sett = (AutoImportFromQuavilorSetting)sett;
        _Ctx = context;
    }

    public void OnSaveLogEvent(IAutoProcItem procItem, AutoProcessLoggerEventArgs args)
    {
        if ((procItem == null) || (args == null))
            return;

        LoggerEvent?.Invoke(procItem, args);
    }

    public void OnUpdateStatusEvent(IAutoProcItem procItem, AutoProcessLoggerEventArgs args)
    {
        if ((procItem == null) || (args == null))
            return;

        StatusEvent?.Invoke(procItem, args);
    }

    public bool PreStart()
    {
        return true;
    }

    public PreStartResult PreStartAndGatherSignNeeds()
    {
        return null;
    }

    public void Run(ProcStopImmediatelyEventHandler stopImmediately,
        ProcReceiveMailImmediatelyEventHandler receiveMailImmediately)
    {
        //проверяем, все ли каталоги заполнены
        if (string.IsNullOrEmpty(_Sett.PartnerDir) 
            || string.IsNullOrEmpty(_Sett.MaterialsDir)
            || string.IsNullOrEmpty(_Sett.InvoicesDir)
            || string.IsNullOrEmpty(_Sett.ProtocolsDir))
        {
            // An empty one of these four directories stops Run after one log entry, before
            // progress is reset.
            SaveEvent("Вкажіть, будь ласка, усі каталоги з файлами для імпорту");
            return;
        }
        
        SaveEvent("Розпочато процедуру обробки файлів");
        ProgressEvent?.Invoke(null, new ProgressEventArgs());
        
        //составляем списки файлов по их типу
        var partnerFiles = new List<string>();
        var materialsFiles = new List<string>();
        var invoicesFiles = new List<string>();
        var protocolsFiles = new List<string>();
        
        
        // GetFiles searches only the top directory of each setting, keeping files whose names
        // contain the pattern.
        partnerFiles.AddRange(Directory.GetFiles(_Sett.PartnerDir,"*DEBMAS*.xml"));
        materialsFiles.AddRange(Directory.GetFiles(_Sett.MaterialsDir,"*MATMAS*.xml"));
        invoicesFiles.AddRange(Directory.GetFiles(_Sett.InvoicesDir,"*DESADV*.xml"));
        
        _BillRepository = new QuavilorRepository(_Sett.BillsDir, "*ORDRSP*.xml", CustomImportType.Quavilor2_Bill);
        // The protocol directory is read twice with the same INVOIC pattern: once into this
        // repository and once into protocolsFiles below.
        _ProtocolRepository = new QuavilorRepository(_Sett.ProtocolsDir, "*INVOIC*.xml", CustomImportType.Quavilor5_PriceDown_Protocol);
        protocolsFiles.AddRange(Directory.GetFiles(_Sett.ProtocolsDir,"*INVOIC*.xml"));

        //получаем списки комплектов к импорту
        var invoiceComplexes = new List<ZQuavilorComplexImportedItem>();
        
        // Invoice complexes are built only when there are DESADV files and the bill repository has
        // content; otherwise the list stays empty and no invoices are imported.
        if (invoicesFiles.Count > 0 && !_BillRepository.RepositoryIsEmpty)
        {
            invoiceComplexes = QuavilorImportHelper.LoadInvoicesPortion(_BillRepository,invoicesFiles,out var messages);
            foreach (var message in messages)
            {
                SaveEvent(message);
            }
        }

        var protocolComplexes = new List<ZQuavilorComplexImportedItem>();
        // Protocol complexes need protocol files and both repositories non-empty.
        if (protocolsFiles.Count > 0 && !_BillRepository.RepositoryIsEmpty
                                    && !_ProtocolRepository.RepositoryIsEmpty )
        {
            protocolComplexes = QuavilorImportHelper.LoadProtocolPortion(_BillRepository,_ProtocolRepository,protocolsFiles,
                out var messages);
            foreach (var message in messages)
            {
                SaveEvent(message);
            }
        }
        
        //считаем общее количество файлов
        
        var allFilesCount = 0;

        foreach (var item in invoiceComplexes)
        {
            allFilesCount += item.FilesCount;
        }
        
        foreach (var item in protocolComplexes)
        {
            allFilesCount += item.FilesCount;
        }
        
        // Example: 2 partner files, 3 material files and one invoice complex with FilesCount 2
        // give a total of 7.
        _AllDocsCount = allFilesCount + partnerFiles.Count + materialsFiles.Count;
        
        //импортируем партнеров
        foreach (var file in partnerFiles)
        {
            var sbMessage = new StringBuilder();
            // The helper's bool adds 1 to the imported count only on success, while the processed
            // count always advances.
            AddToProcessedFilesCount(1,
                HelperImport.ImportCommonItem(file, _Ctx, sbMessage, _Sett.PartnerDir,
                    CustomImportType.QuavilorPartner));
            SaveEvent(sbMessage.ToString());
        }
        
        //импортируем номенклатуру
        foreach (var file in materialsFiles)
        {
            var sbMessage = new StringBuilder();
            AddToProcessedFilesCount(1,
                HelperImport.ImportCommonItem(file, _Ctx, sbMessage, _Sett.MaterialsDir,
                    CustomImportType.QuavilorMaterial));
            SaveEvent(sbMessage.ToString());
        }
        
        //импортируем заявки
        var repositoriesList = new List<QuavilorRepository>(){_BillRepository};
        foreach (var item in invoiceComplexes)
        {
            var sbMessage = new StringBuilder();
            
            // A whole complex counts as FilesCount files in one step, added to the imported count
            // only when ImportDoc returns true.
            AddToProcessedFilesCount(item.FilesCount,
                QuavilorImportHelper.ImportDoc(item, _Ctx, sbMessage, _Sett.InvoicesDir, repositoriesList));
            SaveEvent(sbMessage.ToString());
        }
        
        //импортируем отгрузки
        repositoriesList.Add(_ProtocolRepository);
        foreach (var item in protocolComplexes)
        {
            var sbMessage = new StringBuilder();
            AddToProcessedFilesCount(item.FilesCount,
                QuavilorImportHelper.ImportDoc(item, _Ctx, sbMessage, _Sett.ProtocolsDir, repositoriesList));
            SaveEvent(sbMessage.ToString());
        }
        
        //убираем оставшиеся файлы в архив
        _BillRepository.MoveToArchive();
        _ProtocolRepository.MoveToArchive();
        
        // Reports the total counted before importing and the files counted as imported.
        SaveEvent($"Оброблено файлів: {_AllDocsCount}, імпортовано файлів: {_ImportedDocsCount}");
    }

    /// <summary>
    /// With 7 files in all, a successful two-file complex moves Cur by 2 and adds 2 to the imported
    /// count; a failed one moves only Cur.
    /// </summary>
    private void AddToProcessedFilesCount(int count, bool result)
    {
        if (result) _ImportedDocsCount += count;
        _ProcessedDocsCount += count;
        ProgressEvent?.Invoke(null, new ProgressEventArgs
        {
            Cur = _ProcessedDocsCount,
            Max = _AllDocsCount
        });
    }

    private void SaveEvent(string message)
    {
        SaveEvent(message, null, null);
    }

    /// <summary>
    /// The message fills both text arguments of the log entry; card code and appendix id are null
    /// unless given.
    /// </summary>
    private void SaveEvent(string message, long? cardCode, long? idAppendix)
    {
        OnSaveLogEvent(this, new AutoProcessLoggerEventArgs(_Ctx.FirmCode, _Ctx.IdUser, cardCode, message, message, null, idAppendix));
    }
}
