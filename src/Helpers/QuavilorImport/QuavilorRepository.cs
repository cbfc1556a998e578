/*
 * Indexes the import files of one type found in a folder and its ArchiveOrders subfolder, grouping
 * them by document number into current and archived lists that are kept sorted. Callers mark files
 * with SetToArchived and later call MoveToArchive. That call moves the files on disk and shifts
 * the matching entries from the current lists to the archived ones. GetDocuments returns both
 * lists for a number merged and sorted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using ZvitInterface.CustomImport;
using ZvitInterface.CustomImport.Quavilor;

namespace ZvitShared.Helpers.QuavilorImport
{
    public class QuavilorRepository
    {
        private readonly string _ArchivedsFolder;
        private readonly string _MainFolder;
        private readonly string _Filter;

        public CustomImportType Type { get; private set; }
        /// <summary>
        /// True only when neither dictionary holds any document number.
        /// </summary>
        public bool RepositoryIsEmpty { get{
            return _CurrentDocuments.Count == 0 &&
                _ArchivedDocuments.Count == 0;
        } }
        
        private Dictionary<string, List<QuavilorLightDoc>> _CurrentDocuments = new Dictionary<string, List<QuavilorLightDoc>>();
        private Dictionary<string, List<QuavilorLightDoc>> _ArchivedDocuments = new Dictionary<string, List<QuavilorLightDoc>>();
        /// <summary>
        /// Pending moves, keyed by file path with the document number as the value. SetToArchived
        /// fills it and MoveToArchive empties it.
        /// </summary>
        private Dictionary<string, string> _FilesToArchive = new Dictionary<string, string>();

        public QuavilorRepository(string folder, string filter, CustomImportType importType)
        {
            _MainFolder = folder;
            _Filter = filter;
            _ArchivedsFolder = Path.Combine(_MainFolder, "ArchiveOrders");
            Type = importType;

            // Archived files load first, which also creates ArchiveOrders. A missing main folder
            // leaves the repository empty.
            if(Directory.Exists(_MainFolder))
            {
                AddNewDocuments(true);
                AddNewDocuments(false);
            }
        }

        public bool PendingToArchive(string filename)
        {
            return _FilesToArchive.ContainsKey(filename);
        }

        public void SetToArchived(string fileName, string num)
        {
            // A path that is already pending keeps its first number, and later calls for it are
            // ignored.
            if (!_FilesToArchive.ContainsKey(fileName))
            {
                _FilesToArchive.Add(fileName, num);
            }
        }

        public void MoveToArchive()
        {
            foreach(var item in _FilesToArchive)
            {
                var num = item.Value;
                var fileName = item.Key;

                // An empty result means the move failed, so the entry stays in the current list;
                // the pending list is still cleared at the end.
                var inputedFile = HelperImport.MoveFileToFolder(fileName, _ArchivedsFolder);

                if (!string.IsNullOrEmpty(inputedFile) && _CurrentDocuments.ContainsKey(num))
                {
                    // Walks the list backwards and stops at the first entry with the same path.
                    // That entry gets its archive path and the archived flag, then moves to the
                    // archived list for the same number.
                    for(var i = _CurrentDocuments[num].Count - 1;  i >=0; i--)
                    {
                        if(object.Equals(_CurrentDocuments[num][i].FileName, fileName))
                        {
                            var arc = _CurrentDocuments[num][i];

                            arc.FileName = inputedFile;
                            arc.IsArchived = true;
                            _CurrentDocuments[num].RemoveAt(i);

                            if (_ArchivedDocuments.ContainsKey(num))
                            {
                                _ArchivedDocuments[num].Add(arc);
                                _ArchivedDocuments[num].Sort();
                            }
                            else
                            {
                                _ArchivedDocuments.Add(num, new List<QuavilorLightDoc>() { arc });
                            }

                            break;
                        }
                    }
                }
                
            }

            _FilesToArchive.Clear();
        }

        public List<QuavilorLightDoc> GetDocuments(string num)
        {
            var result = new List<QuavilorLightDoc>();
            if (_CurrentDocuments.ContainsKey(num))
            {
                result.AddRange(_CurrentDocuments[num]);
            }

            if(_ArchivedDocuments.ContainsKey(num))
            {
                result.AddRange(_ArchivedDocuments[num]);
            }

            // The merged list is sorted again, so current and archived documents are interleaved
            // by QuavilorLightDoc's own ordering.
            result.Sort();
            return result;
        }

        private void AddNewDocuments(bool isArchived)
        {
            var folder = isArchived ? _ArchivedsFolder : _MainFolder;
            var dictionary = isArchived ? _ArchivedDocuments : _CurrentDocuments;

            if (isArchived)
            {
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }
            }
            else
            {
                // Only the current dictionary is cleared before a scan; the archived one is filled
                // once, from the constructor.
                _CurrentDocuments.Clear();
            }

            var files = new List<string>();
            files.AddRange(Directory.GetFiles(folder, _Filter));
            foreach (var file in files)
            {
                QuavilorLightDoc item = null;
                // Only Quavilor2_Bill and Quavilor5_PriceDown_Protocol create items. With any other
                // Type, item stays null and the RepositoryReady check below throws.
                if (Type == CustomImportType.Quavilor2_Bill)
                {
                    item = new QuavilorLightBill(file, isArchived);
                }
                else if (Type == CustomImportType.Quavilor5_PriceDown_Protocol)
                {
                    item = new QuavilorLightProtocol(file, isArchived);
                }

                // Files whose item is not RepositoryReady are skipped. Ready items are grouped by
                // Num, and a list is re-sorted each time it grows.
                if (item.RepositoryReady)
                {
                    var key = item.Num;
                    if (!dictionary.ContainsKey(key))
                    {
                        dictionary.Add(key, new List<QuavilorLightDoc>() { item });
                    }
                    else
                    {
                        dictionary[key].Add(item);
                        dictionary[key].Sort();
                    }
                }
            }
        }
    }
}
