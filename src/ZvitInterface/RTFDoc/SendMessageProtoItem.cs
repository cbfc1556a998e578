using System;

namespace ZvitInterface.RTFDoc
{
    /// <summary>
    /// One line of a sending protocol: the document, how it went and the messages for the user.
    /// </summary>
    [Serializable]
    public class SendMessageProtoItem
    {
        public SendMessageProtoItem()
        {
        }

        public SendMessageProtoItem(long cardCode)
        {
            CardCode = cardCode;
        }

        /// <summary>
        /// With <paramref name="fillDocInfo"/> the document's code, period and names are read from its card.
        /// </summary>
        public SendMessageProtoItem(long cardCode, bool fillDocInfo) : this(cardCode)
        {
            if (!fillDocInfo)
                return;
            var card = ObjHelper.GetReps.GetCardData(cardCode, false);
            if (card != null && card.Count > 0)
            {
                Charcode = card[0].IsCHARCODENull() ? null : card[0].CHARCODE;
                PerStart = card[0].PERDATE;
                PerType = (EPeriodType)card[0].PERTYPE;
            }
            DocName = ObjHelper.GetRTFs.GetDocName(cardCode);
            ShortDocName = ObjHelper.GetRTFs.GetDocNameOnly(cardCode);
        }

        public long CardCode { get; set; }
        public string Charcode { get; set; }
        public string DocName { get; set; }
        public string ShortDocName { get; set; }
        public DateTime PerStart { get; set; }
        public EPeriodType PerType { get; set; }
        public ExchangeMsgWay MsgWay { get; set; }
        public bool Failed { get; set; }
        public string Message { get; set; }
        public string WarnMessage { get; set; }
        public RefBookUpdateError UpdateRefBookError { get; set; }
        /// <summary>1: only a link to the document was sent.</summary>
        public int OnlyHref { get; set; }
        public string Url { get; set; }
        /// <summary>The contacts the link was sent to, comma-separated.</summary>
        public string SendHrefTo { get; set; }
    }
}
