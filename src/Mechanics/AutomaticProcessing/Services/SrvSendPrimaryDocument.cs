/*
 * Remote entry point that builds a detached context from the passed organisation, user, flags and
 * keys, hands the document to AutoProcRtfSender.SendRTFDocument and returns its messages
 * unchanged.
 */
using System;
using System.Collections.Generic;
using ZvitInterface;
using ZvitInterface.RTFDoc;
using ZvitShared.Helpers;

namespace ZvitShared.Mechanics.AutomaticProcessing.Services
{
    class SrvSendPrimaryDocument : MarshalByRefObject, ISrvSendPrimaryDocument
    {
        public SendProto Send(PrimaryDocInfo docInfo, 
            long idOrg, long idUser, bool useOCSP_TSP, bool useGovTSP, bool printDocRek, bool isLocal, bool isUniAutoProc, bool isLocalAutoProc, List<SendingKey> keys)
        {
            var ctx = CtxDetached.GetInstance(idOrg, idUser, useOCSP_TSP, useGovTSP, printDocRek, isLocal, isUniAutoProc, isLocalAutoProc, keys);
            return AutoProcRtfSender.SendRTFDocument(ctx, docInfo);
        }
    }
}
