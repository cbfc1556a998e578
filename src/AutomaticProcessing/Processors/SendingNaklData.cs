/*
 * Pairs one primary document with its main table rows; Check reads the first row when it logs a
 * rejection.
 */
using System.Collections.Generic;

namespace ZvitShared.AutomaticProcessing.Processors {
    internal class SendingNaklData {
        public ZvitInterface.RTFDoc.PrimaryDocInfo DocInfo;
        public IList<ZvitInterface.NaklMainTableItem> MainTableListSingle;
    }
}
