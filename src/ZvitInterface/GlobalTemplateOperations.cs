namespace ZvitInterface
{
    /// <summary>
    /// Operations on a published template.
    /// </summary>
    public enum GlobalTemplateOperations
    {
        InsertExclusive = 0
    }
}
