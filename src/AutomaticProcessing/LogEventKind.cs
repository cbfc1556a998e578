/*
 * Lists five kinds of log event with implicit values 0 to 4, with Unqualified last.
 */
namespace ZvitShared.AutomaticProcessing
{
    public enum LogEventKind
    {
        SingleDocNotSended,
        SingleDocSended,
        DocListForSndParepared,
        DocsSended,
        Unqualified
    }
}
