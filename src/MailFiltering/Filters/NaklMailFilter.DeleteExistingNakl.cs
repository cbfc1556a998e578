/*
 * Replaces an existing invoice document with a newly received version by deleting the old one and,
 * if requested, copying its DOCID and EXDOCID fields to the new card. If deletion throws a
 * DocOperationException while the old document still exists, the new document is removed, a
 * locked-document message is logged, and the exception is rethrown.
 */
using System;
using System.Collections.Generic;
using ZvitInterface;

namespace ZvitShared.MailFiltering.Filters
{
    public partial class NaklMailFilter : IMailProcessor
    {
        /// <summary>
        /// Видалення існуючої накладної документу, при отриманні нової версії
        /// </summary>
        private void DeleteExistingNakl(long oldNaklCode, long newNaklCode, bool copyDocIdData, IMailReceivePrt prt)
        {
            Dictionary<string, object> naklIdData = copyDocIdData ? (Dictionary<string, object>)_RepsIntf.GetCardFieldsData(oldNaklCode, new[] { "DOCID", "EXDOCID", "DOCNAME" }) : null;
            bool oldDeleted = false;
            try
            {
                try
                {
                    oldDeleted = _RepsIntf.DeleteDocument(oldNaklCode);
                    if (oldDeleted)
                        if (copyDocIdData && naklIdData != null)
                        {
                            // DOCNAME is kept only for the error message, so it is dropped before
                            // saving.
                            naklIdData.Remove("DOCNAME");
                            _RepsIntf.SaveCardFieldsData(newNaklCode, naklIdData);
                        }
                }
                catch (Exception ex)
                {
                    // Unwrapping lets the outer filter match a DocOperationException nested inside
                    // wrapper exceptions.
                    throw ex.GetBaseException();
                }
            }
            catch (DocOperationException) when (!oldDeleted)
            {
                // A code of zero or below means there is no new document to remove.
                if (newNaklCode > 0)
                    _RepsIntf.DeleteDocument(newNaklCode);
                object docName = null;
                // Without copied ID data, docName stays null and the message shows an empty name.
                naklIdData?.TryGetValue("DOCNAME", out docName);
                prt.AddText("Помилка прийому документа", $"Не вдалося замінити документ «{docName}»: документ заблоковано");
                throw;
            }
        }
    }
}
