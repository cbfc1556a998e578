/*
 * Declares internal sending services for a single primary document, for NaklMainTableItem lists
 * sent to a government address, and for such lists sent to partners. All three Send methods share
 * trailing organisation, user, timestamp, print, locality and auto-processing flags plus a list of
 * sending keys. Each returns a send protocol.
 */
using System.Collections.Generic;
using ZvitData;
using ZvitInterface;
using ZvitShared.EDI;
using ZvitShared.Helpers;
using ZvitShared.MailFiltering;
using ZvitDocFlowInterface;

namespace ZvitShared.Mechanics.AutomaticProcessing.Services
{
    internal interface ISrvSendPrimaryDocument
    {

        ZvitInterface.RTFDoc.SendProto Send(ZvitInterface.RTFDoc.PrimaryDocInfo docInfo, long idOrg, long idUser, bool useOCSP_TSP, bool useGovTSP, bool printDocRek, bool isLocal, bool isUniAutoProc, bool isLocalAutoProc, List<SendingKey> keys);
    }

    /// <summary>
    /// Export counters come back twice: through the ref parameter and as the second item of the
    /// returned tuple.
    /// </summary>
    internal interface ISrvSendNaklToDPA
    {
        (ZvitInterface.RTFDoc.SendProto, FolderExportCounters) Send(List<NaklMainTableItem> naklItems, long govAddrBookId, int exportFilesCount, MailAddrBookDS.MAILSERVERSRow mailSettings, ref FolderExportCounters exportCounters, long idOrg, long idUser, bool useOCSP_TSP, bool useGovTSP, bool printDocRek, bool isLocal, bool isUniAutoProc, bool isLocalAutoProc, List<SendingKey> keys);
    }

    internal interface ISrvSendNaklToPartner
    {
        ZvitInterface.RTFDoc.SendProto Send(List<NaklMainTableItem> naklItems, long idOrg, long idUser, bool useOCSP_TSP, bool useGovTSP, bool printDocRek, bool isLocal, bool isUniAutoProc, bool isLocalAutoProc, List<SendingKey> keys);
    }
}
