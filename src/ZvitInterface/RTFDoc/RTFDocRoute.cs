/*
 * Lists the directions an RTF document card can take, each with an explicit integer value; None is
 * 0 and so the default.
 */
namespace ZvitInterface.RTFDoc
{
    /// <summary>
    /// Direction of an RTF document card (the ROUTE of the card).
    /// </summary>
    public enum RTFDocRoute
    {
        None = 0,
        ByBank = 3,
        CenterAndPartner = 4,
        CentralOnly = 5,
        DPA = 6,
        DfExchange = 7,
        ERPN = 8,
        ForClient = 9,
        ForWEB = 10,
        GovOnly = 11,
        In = 12,
        Income = 13,
        /// <summary>
        /// Incoming (2) and Outgoing (1) sit among the others by name, but their explicit values,
        /// not their place, fix their numbers.
        /// </summary>
        Incoming = 2,
        Internal = 14,
        Letter = 15,
        Mail = 16,
        Out = 17,
        Outcome = 18,
        Outcoming = 19,
        Outgoing = 1,
        Perebh = 20,
        Repository = 21,
        SES = 22,
        Send = 23,
        Senders = 24,
        User = 25,
        cRouteExtFin = 26,
        cRouteExtRight = 27,
        drApiSend = 28,
        drSite = 29,
        rdrbyCardExch = 30,
        Входящий = 31,
        Исходящий = 32,
        Неизвестно = 33
    }
}
