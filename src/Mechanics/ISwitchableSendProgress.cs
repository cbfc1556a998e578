/*
 * Describes a send-progress display that switches between wait and progress states, tracks message
 * position and cancellation, and turns a send result into a bool. CancelHandler matches the
 * EventHandler signature, so it can be subscribed directly.
 */
using System;

namespace ZvitShared.Mechanics
{
    public interface ISwitchableSendProgress
    {
        bool SendCancelled { get; set; }
        void Init(int currMsg, int msgCount, string progressText);
        void SafeShowWait(string text);
        void SafeShowProgress(string text);
        void SafeHideAll();
        void SafeSwitchToWait();
        void CancelHandler(object sender, EventArgs args);
        bool SafeProcessSendMessage(Mailer.SendResult sendResult);
        void UnsafeUpdateProgress();
    }
}
