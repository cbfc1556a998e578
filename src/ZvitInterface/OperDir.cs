namespace ZvitInterface
{
    /// <summary>
    /// Direction of a journal operation; the values are those of the document routes (RTFDocRoute).
    /// </summary>
    public enum OperDir
    {
        Outcome = 1
    }
}
