namespace ZvitInterface
{
    /// <summary>
    /// Stage of the route of a sent document.
    /// </summary>
    public enum RTFDocRouteStage
    {
        Default = 0,
        KMGoing = 1
    }
}
