/*
 * Wraps a status event handler so that each event's text is appended to a running message before
 * the event is passed on unchanged, and pairs a table item with its list of error info.
 */
using System;
using ZvitInterface;

namespace ZvitShared.Mechanics
{
    public class MiddleStateHanldler
    {
        public string Message { get { return _Message; } }
        string _Message = string.Empty;
        EventHandler<AutoProcessLoggerEventArgs> _InnerStateHandler;

        public MiddleStateHanldler(EventHandler<AutoProcessLoggerEventArgs> stateHandler)
        {
            _InnerStateHandler = stateHandler;
        }

        public void OnStatusEvent(object sender, AutoProcessLoggerEventArgs args)
        {
            // Text builds up across calls with no separator, so Message holds every event's text
            // joined in arrival order.
            _Message += args.Text;
            _InnerStateHandler.Invoke(sender, args);
        }        
    }

    public class ErroneousNaklInfo
    {
        public NaklMainTableItem Item;
        public DocErrorInfoList ErrorInfoList;

        public ErroneousNaklInfo(NaklMainTableItem item, DocErrorInfoList errorInfoList)
        {
            this.Item = item;
            this.ErrorInfoList = errorInfoList;
        }
    }
}
