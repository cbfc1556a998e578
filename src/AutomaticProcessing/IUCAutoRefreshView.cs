/*
 * Gives a view a single parameterless hook for refreshing itself automatically.
 */
namespace ZvitShared.AutomaticProcessing
{
    public interface IUCAutoRefreshView
    {
        void AutoRefreshView();
    }
}
