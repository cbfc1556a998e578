namespace ZvitInterface
{
    /// <summary>
    /// How conditions of a selection combine.
    /// </summary>
    public enum FilterConditionLogicalOperator
    {
        None = 0
    }
}
