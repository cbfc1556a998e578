/*
 * Remote entry point that builds a detached context from the passed organisation, user, flags and
 * keys. It takes the signer checker from the main organisation's context and sends the Nakl items
 * to partners through NaklManagerShared, returning its messages.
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
    class SrvSendNaklToPartner : MarshalByRefObject, ISrvSendNaklToPartner
    {
        public SendProto Send(List<NaklMainTableItem> naklItems, 
            long idOrg, long idUser, bool useOCSP_TSP, bool useGovTSP, bool printDocRek, bool isLocal, bool isUniAutoProc, bool isLocalAutoProc, List<SendingKey> keys)
        {
            var ctx = CtxDetached.GetInstance(idOrg, idUser, useOCSP_TSP, useGovTSP, printDocRek, isLocal, isUniAutoProc, isLocalAutoProc, keys);
            var mainOrgCtx = CtxDetached.GetMainOrgInstance(ctx);
            var signerChecker = mainOrgCtx.SignerChecker;

            var naklManager = new NaklManagerShared(ctx);

            var proto = naklManager.SendNaklAction(naklItems, true, false, false, true, false, null, null, signerChecker, false, false);

            return proto;
        }
    }
}
