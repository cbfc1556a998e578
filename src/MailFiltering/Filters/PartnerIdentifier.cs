/*
 * Plain holder of a partner's EDRPOU, department and firm name, all stored by the constructor
 * exactly as passed in.
 */
namespace ZvitShared.MailFiltering.Filters
{
    public class PartnerIdentifier
    {
        public PartnerIdentifier(string edrpou, string dept, string firmName)
        {
            this.EDRPOU = edrpou;
            this.Dept = dept;
            this.FirmName = firmName;
        }

        public string EDRPOU;
        public string Dept;
        public string FirmName;
    }
}
