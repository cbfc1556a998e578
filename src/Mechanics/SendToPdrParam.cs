/*
 * Describes files sent on request to a department, each with an id, name, content and receipt
 * document type.
 */
using System.Collections.Generic;
using ZvitInterface.Mail;

namespace ZvitShared.Mechanics
{
    /// <summary>
    /// Функция отправки файлов по запросам Участником
    /// </summary>
    public class SendToPdrParam
    {
        public long Id;
        public string FileName;
        public byte[] Data;
        public MailHeader.KvtDocType DocType;
    }

    /// <summary>
    /// A list of such files that also carries the department's code, name and DRFO.
    /// </summary>
    public class SendToPdrParams: List<SendToPdrParam>
    {
        public string DeptPdr;
        public string DeptPdrName;
        public string DeptRepsDRFO;
    }
}
