/*
 * Plain data holder that pairs a card code and a sign code with extension bytes.
 */
namespace ZvitShared.MailFiltering.Filters
{
    public class KvtDataMin
    {
        public long CardCode;
        public long SignCode;
        public byte[] KvtExtData;
    }
}
