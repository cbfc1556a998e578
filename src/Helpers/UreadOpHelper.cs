/*
 * Marks as unread the first card linked to the journal operations with the given file name. Rows
 * without a card code are skipped. Rows whose code conversion or marking throws are skipped
 * silently, and the loop stops after the first success.
 */
using System;
using ZvitInterface;
using static ZvitData.DocJournalDS;
using DMF.Config;

namespace ZvitShared.Helpers
{
    public class UreadOpHelper
    {
        /// <summary>
        /// Пометка карточки как непрочитанной
        /// </summary>
        /// <param name="operFileName"></param>
        /// <param name="sendStt"></param>
        /// <param name="header_subject"></param>
        public static void MarkCardUnreaded(string operFileName, DocSendStt sendStt, string header_subject)
        {
            IReps reps = DMFEnvironment.GetObject<IReps>();
            CARDJOURNALOPERDataTable joTable = reps.GetJournalOperByNameWithOutData(operFileName);

            foreach (CARDJOURNALOPERRow joRow in joTable)
            {
                if (!joRow.IsNull(CARDJOURNALOPERDataTable.CARDCODEFieldName))
                {
                    try
                    {
                        long cardCode = Convert.ToInt64(joRow[CARDJOURNALOPERDataTable.CARDCODEFieldName]);
                        reps.MarkDocOpUnreaded(UreadDocType.Book, cardCode, sendStt, header_subject);
                        break;
                    }
                    catch
                    {
                    }
                }
            }
        }
    }
}
