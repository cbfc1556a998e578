/*
 * Holds shared constants: a '$' marker character, an all-users caption with its numeric code
 * int.MinValue, and a ready-for-send status caption.
 */
using ZvitData;

namespace ZvitShared.AutomaticProcessing.Processors
{
    public static class AutoProcConst
    {
        #region Const variables

        public const char START_PROC_MACROS = '$';
        public const string ALL_USER_LOGIN = "Всі користувачі";
        public const int ALL_USER_RCD = int.MinValue;
        public const string ReadyForSendSttName = "Підписаний, очікує відправки";
        #endregion

    }
}
