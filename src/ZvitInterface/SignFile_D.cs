namespace ZvitInterface
{
    /// <summary>
    /// Files of a signed file exchange.
    /// </summary>
    public static class SignFile_D
    {
        public enum State
        {
            kvSended = 1,
            kvRecv = 2
        }
    }
}
