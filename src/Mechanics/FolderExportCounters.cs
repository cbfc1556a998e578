using System;
using ZvitInterface;
using ZvitInterface.Mail;
using ZvitInterface.UniCrypt;
using ZvitShared.Resource;

namespace ZvitShared.Mechanics
{
    using ZvitShared.Helpers;
    using DMF.Config;
    using static ZvitShared.MailFiltering.IsolatedProcessing;
    using ZvitShared.MailFiltering;
    using ZvitShared.Services;
    using Newtonsoft.Json;

    /// <summary>
    /// Счетчики результатов процедуры экспорта сообщений в файлы
    /// </summary>
    [Serializable]
    public class FolderExportCounters
    {
        /// <summary>
        /// Кол-во файлов
        /// </summary>
        public int Count = 0;

        /// <summary>
        /// Размер файлов
        /// </summary>
        public long Size = 0;

        /// <summary>
        /// Сумма лимитирующего реквизита (для накопления)
        /// </summary>
        public double Sum = 0;

        /// <summary>
        /// Номер начальной папки
        /// </summary>
        public int FirstFolder;

        /// <summary>
        /// Номер конечной папки
        /// </summary>
        public int LastFolder;
    }
}
