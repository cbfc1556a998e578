namespace ZvitInterface
{
    /// <summary>
    /// Operations of a signed file exchange.
    /// </summary>
    public static class SignFile_OP
    {
        public enum Type
        {
            opKvit = 1,
            opDelivered = 2
        }
    }
}
