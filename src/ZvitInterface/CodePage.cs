namespace ZvitInterface
{
    /// <summary>
    /// Code page of an imported file.
    /// </summary>
    public enum CodePage
    {
        WINDOWS1251 = 0
    }
}
