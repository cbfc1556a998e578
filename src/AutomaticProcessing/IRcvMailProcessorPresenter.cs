/*
 * Declares the callback delegates used by auto-processing items and a presenter contract that
 * starts, stops and reports on periodic mail receiving. Items report progress as a current/maximum
 * pair and status either as text or as an item plus logger arguments. They also call a
 * bool-returning delegate to get an answer on whether to stop.
 */
using System;
using System.Collections.Generic;
using ZvitData;
using ZvitInterface;
using ZvitShared.MailFiltering;

namespace ZvitShared.AutomaticProcessing
{
    public delegate void ProgressEventHandler(Int32 cur, Int32 max);
	public delegate void UpdateStatusEventHandler(String statusText);
    public delegate void UpdateStatusEventHandler2(Processors.IAutoProcItem procItem, AutoProcessLoggerEventArgs args);
    public delegate void ProcReceiveMailImmediatelyEventHandler(Processors.IAutoProcItem sender, List<IMailRcvModifiedItem> ModifiedDocs);
    public delegate bool ProcStopImmediatelyEventHandler(Processors.IAutoProcItem sender);
    public delegate void ProcceedPrimaryDocEventHandler(Processors.IAutoProcItem sender);
    public interface IRcvMailProcessorPresenter
    {
        /// <summary>
        /// The default SubSystems.ZVIT declared here applies whenever the call is made through this
        /// interface type, whatever default an implementing class declares. rcvInterval is
        /// nullable, so null may be passed.
        /// </summary>
        bool StartReceive(int? rcvInterval, bool savePwd, SubSystems subSystem = SubSystems.ZVIT);
        void StopReceive();
        bool IsWorking { get; }
        void DisposeUC();
        int Interval { get; set; }
        bool NotReceiveByMail { get; set; }
        bool AllowReceiveMail { get; set; }
        bool ReceiveEmailCertAll { get; set; }
        bool QueryEncipherCert { get; set; }
        bool QuerySignCert { get; set; }
        bool CurrentlyInProcessing { get; }
        bool PreStart(bool savePwd, SubSystems subSystem = SubSystems.ZVIT);
        void SetStop(bool value);
    }
}
