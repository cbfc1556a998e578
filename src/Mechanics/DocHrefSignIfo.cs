using ZvitInterface;
using ZvitInterface.UniCrypt;

namespace ZvitShared.Mechanics
{
    /// <summary>
    /// Информация о подписи.
    /// </summary>
    public class DocHrefSignIfo
    {
        /// <summary>
        /// Наименование подписанта.
        /// </summary>
        public string Title { get; set; }
        /// <summary>
        /// Данные сертификата.
        /// </summary>
        public UAExtCertInfo? CertInfo { get; set; }
        /// <summary>
        /// Сертификат.
        /// </summary>
        public byte[] Cert { get; set; }
        /// <summary>
        /// Статус запроса на checktsp
        /// </summary>
        public int TSPStatus { get; set; }
        /// <summary>
        /// Время запроса на checktsp
        /// </summary>
        public System.DateTime TSPTime { get; set; }
        /// <summary>
        /// Статус запроса на checkocsp/checkcert
        /// </summary>
        public int OCSPStatus { get; set; }
        /// <summary>
        /// Время запроса на checkocsp/checkcert
        /// </summary>
        public System.DateTime OCSPRevokeTime { get; set; }
        /// <summary>
        /// Тип носителя ключа
        /// </summary>
        public string DongleTypeName { get; set; }

        /// <summary>
        /// Конструктор
        /// </summary>
        public DocHrefSignIfo()
        {
            // TSPStatus starts non-zero, so the signers text shows a timestamp only after the
            // status is set to 0 and TSPTime is set to something other than DateTime.MinValue.
            TSPStatus = 1;
            // OCSPStatus starts at 2 and keeps that value until a check result is assigned.
            OCSPStatus = 2;
        }
        
    }
}
