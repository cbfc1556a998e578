using System;

namespace ZvitShared.AutomaticProcessing.Processors
{
    /// <summary>
    /// Объект, в котором храним не полную, но достаточную информацию об импортированном документе
    /// </summary>
    public class LogDocItem
    {
        public string Message { get; set; }
        public Int64 CardCode { get; set; }
        public string ErrText { get; set; }

        /// <summary>
        /// CardCode is the card code of the imported document; ErrText holds the error text when
        /// there is one.
        /// </summary>
        public LogDocItem(string message, Int64 cardCode, string errText)
        {
            Message = message;
            CardCode = cardCode;
            ErrText = errText;
        }
    }
}
