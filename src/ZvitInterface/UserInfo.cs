using System;

namespace ZvitInterface
{
    /// <summary>
    /// Who holds a resource: the user, the station and the organisation.
    /// </summary>
    [Serializable]
    public class UserInfo
    {
        public long userCode { get; set; }
        public string userLogin { get; set; }
        public string userName { get; set; }
        public string computerName { get; set; }
        public int servicePort { get; set; }
        public string orgEDRPOU { get; set; }
        public string orgDEPT { get; set; }
        public string orgName { get; set; }
        public Guid BlockUserId { get; set; }
        public string Phone { get; set; }
    }
}
