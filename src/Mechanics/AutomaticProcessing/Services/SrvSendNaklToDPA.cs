/*
 * Remote entry point for sending Nakl items to the DPA. It builds a detached context from the
 * passed organisation, user, flags and keys, and takes the signer checker from the main
 * organisation's context. It then runs the send through NaklManagerShared and returns the messages
 * together with the export counters object.
 */
using System;
using System.Collections.Generic;

using ZvitData;
using ZvitInterface.RTFDoc;
using ZvitShared.Helpers;
using static ZvitData.RepDS;
using ZvitInterface;

namespace ZvitShared.Mechanics.AutomaticProcessing.Services
{
    class SrvSendNaklToDPA : MarshalByRefObject, ISrvSendNaklToDPA
    { 
        public (SendProto, FolderExportCounters) Send(List<NaklMainTableItem> naklItems, long govAddrBookId, int exportFilesCount, MailAddrBookDS.MAILSERVERSRow mailSettings, ref FolderExportCounters exportCounters, 
             long idOrg, long idUser, bool useOCSP_TSP, bool useGovTSP, bool printDocRek, bool isLocal, bool isUniAutoProc, bool isLocalAutoProc, List<SendingKey> keys)
        {
            var ctx = CtxDetached.GetInstance(idOrg, idUser, useOCSP_TSP, useGovTSP, printDocRek, isLocal, isUniAutoProc, isLocalAutoProc, keys);
            var mainOrgCtx = CtxDetached.GetMainOrgInstance(ctx);
            var signerChecker = mainOrgCtx.SignerChecker;

            var naklManager = new NaklManagerShared(ctx);

            // The literal true and false arguments fix the send options for automatic processing;
            // only the lists, address book, counts, mail settings, counters and checker come from
            // the caller.
            var sendProto = naklManager.SendNaklToDPAAction(naklItems, true, govAddrBookId, true, false, true, null, exportFilesCount, mailSettings, exportCounters
                , false, false, null, null, signerChecker, false, false);

            return (sendProto, exportCounters);
        }
    }
}
