/*
 * Keeps the automatic-processing items that the factory builds for one subsystem, plus an ordered
 * selection of LogEnum values that says which items should run. Every query except the
 * RunProcEnumList property locks _SyncObject. Those queries build new lists from the items and the
 * selection: the items to run, all kinds, the kinds not yet selected, or a copy of the selection.
 * Callers change the selection by assigning a whole new list through RunProcEnumList.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using ZvitInterface;
using ZvitShared.AutomaticProcessing.Settings;
using ZvitShared.AutomaticProcessing.Processors;
using ZvitShared.Helpers;

namespace ZvitShared.AutomaticProcessing
{
    public class AutoProcItemList : List<IAutoProcItem>
    {
        /// <summary>
        /// Ordered LogEnum values chosen to run. RunAutoProcList returns the matching items in this
        /// order. The setter swaps in a new list instead of editing this one.
        /// </summary>
        protected List<LogEnum> _RunEnumList;
        private static LogEnum[] LogEnumOrder = new LogEnum[] { LogEnum.NoneEnum, LogEnum.DirImportAllReestr, LogEnum.DirImportPayDocReestr,
                LogEnum.DirImportGOResponseReestr, LogEnum.DAssignedPays, LogEnum.DirImportAssignedPays, LogEnum.DirCopyDocumentPDF, LogEnum.DirCopyDocumentXML,
                LogEnum.DirCopyReestrsXML };
        private CommonSettings _CommonSettings = null;

        public CommonSettings CommonSettings { get => _CommonSettings; set => _CommonSettings = value; }

        protected object _SyncObject = new object();

        protected bool _RunRcvMail = true;

        public AutoProcItemList(Ctx context, SubSystems subSystem)
        {
            _RunEnumList = new List<LogEnum>();
            // The settings are read from the same factory after it has created the items, so they
            // belong to this subsystem's item set.
            var itemFactory = new AutoProcItemListFactory(context);
            this.AddRange(itemFactory.CreateImportSendNaklAutoItems(subSystem));
            _CommonSettings = itemFactory.Settings;
        }

        /// <summary>
        /// Reads and writes go through _SyncObject, the same lock the list queries use.
        /// </summary>
        public bool RunRcvMail
        {
            get { lock (_SyncObject) return _RunRcvMail; }
            set { lock (_SyncObject) _RunRcvMail = value; }
        
        }

        public List<IAutoProcItem> RunAutoProcList
        {
            get
            {
                lock (_SyncObject)
                {
                    List<IAutoProcItem> procList = new List<IAutoProcItem>();
                    // For each selected kind, only the first item with that LogEnumName is taken.
                    // Example: with selection [A, B, A] and items a(A), b(B), the result is [a,
                    // b].
                    foreach (LogEnum logEnum in _RunEnumList)
                        foreach (IAutoProcItem procItem in this)
                            if (procItem.LogEnumName == logEnum)
                            {
                                // A kind listed twice in the selection finds the same item again;
                                // this check keeps it from being added twice.
                                if (procList.Contains(procItem))
                                    break;
                                procList.Add(procItem);
                                break;
                            }
                    return procList;
                }
            }
        }
        
        /// <summary>
        /// Повертає зкладений лист об"єктів типів переліку перебору.
        /// </summary>
        public List<LogEnum> AllProcEnumList
        {
            get
            {
                lock (_SyncObject)
                {
                    // Lists the distinct kinds in the order their items first appear, so several
                    // items of one kind give one entry.
                    List<LogEnum> procEnumList = new List<LogEnum>();
                    foreach (IAutoProcItem procItem in this)
                        if (!procEnumList.Contains(procItem.LogEnumName))
                            procEnumList.Add(procItem.LogEnumName);
                    return procEnumList;
                }
            }
        }

        public List<LogEnum> AvailableProcEnumList
        {
            get
            {
                lock (_SyncObject)
                {
                    List<LogEnum> procEnumList = new List<LogEnum>();
                    foreach (IAutoProcItem procItem in this)
                    {
                        // Holds the kinds not yet in the selection. Example: items of kinds A, B,
                        // C with selection [B] give [A, C].
                        if (!procEnumList.Contains(procItem.LogEnumName) && !_RunEnumList.Contains(procItem.LogEnumName))
                        procEnumList.Add(procItem.LogEnumName);
                    }
                    return procEnumList;
                }
            }
        }
        
        public List<LogEnum> RunProcEnumList
        {
            get
            {
                // Returns the live selection list itself, without locking or copying. Callers that
                // need a stable snapshot use SafeRunProcEnumList.
                return _RunEnumList;
            }
            set
            {
                // A null selection is rejected, because the other queries enumerate _RunEnumList
                // without checking for null.
                if (value == null)
                    throw new ArgumentNullException("Value for RunProcEnumList cannot be null");
                _RunEnumList = value;
            }
        }

        public List<LogEnum> SafeRunProcEnumList
        {
            get
            {
                lock (_SyncObject)
                {
                    List<LogEnum> procEnumList = new List<LogEnum>();
                    // The copy is taken under the lock, so later changes to the live list do not
                    // show up in it.
                    procEnumList.AddRange(_RunEnumList);
                    return procEnumList;
                }
            }
        }

        public IAutoProcItem this[LogEnum lEnum]
        {
            get
            {
                lock (_SyncObject)
                {
                    // Returns the first item of the given kind, or null when there is none.
                    foreach (IAutoProcItem item in this)
                        if (item.LogEnumName == lEnum)
                            return item;
                    return null;
                }
            }
        }
    }
}
