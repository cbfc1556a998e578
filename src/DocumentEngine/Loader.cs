/*
 * Builds SimpleVisualDocument instances from XML data, reusing parsed RTF templates kept in a
 * static cache keyed by organisation, char code and GUID. A ReaderWriterLock guards the cache:
 * lookups share a reader lock, and a miss upgrades to a writer lock before parsing and storing the
 * template. The card's send status is mapped to a status name on the returned document.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DMF.Config;
using DMF.Report;
using DMF.Document;
using DMF.Document.Data;
using DMF.Document.MetaInfo;
using DMF.Report.Control;
using ZvitInterface;
using static ZvitInterface.ObjHelper;
using DMF.DocEngine;

namespace ZvitShared.DocumentEngine
{
    public class Loader
    {
        private static System.Threading.ReaderWriterLock _CacheLock = new System.Threading.ReaderWriterLock();

        /// <summary>
        /// Equality is ordinal on CharCode and Guid plus IdOrg; CharCode must be non-null for
        /// hashing, and LoadFromXml turns a null GUID into an empty one.
        /// </summary>
        private class TmplCacheKey
        {
            public string CharCode;
            public int IdOrg;
            public string Guid = string.Empty;
            public override int GetHashCode()
            {
                return IdOrg ^ CharCode.GetHashCode() ^ Guid.GetHashCode();
            }
            public override bool Equals(object obj)
            {
                TmplCacheKey key = (TmplCacheKey)obj;
                return (IdOrg == key.IdOrg) && (string.CompareOrdinal(CharCode, key.CharCode) == 0) && (string.CompareOrdinal(Guid, key.Guid) == 0);
            }
        }


        private static Dictionary<TmplCacheKey, RTFDocument> _TmplCache = new Dictionary<TmplCacheKey, RTFDocument>();


        public static SimpleVisualDocument LoadFromXml(string xmlData, string charCode, long idOrg, long cardCode, string guid, string owneredrpou, long userid)
        {
            // A timeout of -1 waits without limit.
            _CacheLock.AcquireReaderLock(-1);
            bool writerLockAquired = false;
            var refKey = new TmplCacheKey() { IdOrg = (int)idOrg, CharCode = charCode, Guid = guid ?? string.Empty };
            RTFDocument preparedTemplate;
            try
            {
                if (!_TmplCache.TryGetValue(refKey, out preparedTemplate))
                {
                    _CacheLock.UpgradeToWriterLock(-1);
                    writerLockAquired = true;
                    // Checked again because upgrading to a writer lock can let another writer add
                    // the same key first.
                    if (!_TmplCache.TryGetValue(refKey, out preparedTemplate))
                    {
                        // The template blob is decoded as code page 1251 text. Only the first
                        // cardCode seen for a key is read; later cards with the same key reuse
                        // that template.
                        preparedTemplate = RTFDocument.FromBinaryRTFString(Encoding.GetEncoding(1251).GetString(GetRTFs.GetRTFBlob(cardCode, userid)));
                        _TmplCache.Add(refKey, preparedTemplate);
                    }
                }
            }
            finally
            {
                if (writerLockAquired)
                {
                    _CacheLock.ReleaseWriterLock();
                }
                else
                {
                    _CacheLock.ReleaseReaderLock();
                }
            }

            string status = null;
            // Only four statuses get a name; every other status leaves Status null.
            switch (GetReps.GetDocSTT(cardCode))
            {
                case DocSendStt.DS_STT_REC:
                    status = "accepted";
                    break;
                case DocSendStt.DS_STT_REJ:
                    status = "rejected";
                    break;
                case DocSendStt.DS_STT_DEL:
                    status = "delivered";
                    break;
                case DocSendStt.DS_STT_RZ1:
                    status = "revoked";
                    break;
                default:
                    status = null;
                    break;
            }

            return new SimpleVisualDocument(xmlData, charCode, guid, preparedTemplate.RTFReport.RTFShema, preparedTemplate)
            {
                Status = status,
                TSPOCSP = preparedTemplate.TSPOCSP,
            };
        }
    }
}
