namespace ZvitInterface
{
    /// <summary>
    /// Background task a context runs.
    /// </summary>
    public enum RunningTask
    {
        rtNone = 0,
        rtSndReceiveMessages = 1
    }
}
