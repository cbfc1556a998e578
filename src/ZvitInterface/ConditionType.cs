namespace ZvitInterface
{
    /// <summary>
    /// Comparison of a selection condition.
    /// </summary>
    public enum ConditionType
    {
        DateGreaterOrEqual = 0,
        Equal = 1,
        In = 2
    }
}
