namespace ZvitInterface
{
    /// <summary>
    /// Kind of a mail address book entry or transport.
    /// </summary>
    public enum MailAddrType
    {
        None = 0,
        NotDefined = 1,
        Contragent = 2,
        Bank = 3,
        BankD = 4,
        Both = 5,
        CompanyByDRFO = 6,
        CompanyOriginal = 7,
        DA = 9,
        DMDoc = 10,
        DPA = DPGroup, // one kind: invoices go to the tax service as TaxNet (DPGroup), AfterSendMessage marks them sent as DPA
        DPGroup = 12,
        DPI = DPGroup, // one kind: reports go to DPGroup, GetSertByAddr finds its certificate (GetDPICert) as DPI
        DefGovAcc = 14,
        DirectConnect = 15,
        DocFlow = 16,
        DpaQry = 17,
        DptRcvMedoc = 18,
        ECS = 19,
        EDRPOUOneSend = 20,
        EMail = MailAddrEmail, // one kind: Mailer.Send looks the address up as EMail, SendBlock mails it as MailAddrEmail
        Edi = 22,
        ElectronMily = 23,
        FinCert = 24,
        FirstTo = 25,
        Ftp = 26,
        Gateway = 28,
        Gov = DPGroup, // one kind: Mailer.Send marks the last receiver DPGroup, PDFExport reads it as Gov
        GovSite = 30,
        Government = DPGroup, // one kind: RepSender sends to Government, Mailer.Send handles it as DPGroup
        HOMEBOX = 32,
        List = 33,
        Mail = 34,
        MailAddrEmail = 35,
        MailAddrFile = CompanyByDRFO, // one kind: LoadCertFromSO seeks the operator's certificate as MailAddrFile, GetSertByAddr finds a company's by its code as CompanyByDRFO
        MailAddrTaxNum = 37,
        MailAddrWebService = DPGroup, // one kind: Mailer.Send mails DPGroup in guaranteed delivery, where SendBlock mails only MailAddrEmail and this
        MailBox = 39,
        MailSubjectDB = 40,
        Main = 41,
        Myself = 42,
        OrgMail = 43,
        Partner = MailAddrEmail, // one kind: Mailer.Send mails a partner's invoice as EMail, AfterSendMessage marks it sent to the Partner
        PassportService = 45,
        Payer = 46,
        Postament = Contragent, // one kind: sent to a counterparty as TaxNetForPartner, read by SendBlock as Postament, its addresses kept as Contragent
        Postamt = 48,
        Private = 49,
        PrivatePerson = 50,
        PtnTransport = 51,
        RNPFile = 52,
        RSV_OUT_RCV = 53,
        SDO = 54,
        ScProvider = 55,
        SerOperator = 57,
        SingleAddr = 58,
        Smtp = 59,
        SpecOp = 60,
        SpecOpCompact = 61,
        SpecOpWebXchg = 62,
        SpecOpXchg = 63,
        SpecialOp = 64,
        TaxNet = DPGroup, // one kind: SendGovSignedNakl sends to TaxNet with the tax service's address book id, which Mailer.Send seeks as DPGroup
        TaxNetForPartner = Contragent,
        TcpAddr = Contragent, // one kind: RtfDocManagerShared sends primary documents to the partner as TcpAddr, SendBlock looks their addresses up as Postament
        ToPerson = 69,
        UDK = 70,
        User = 71,
        cVPNDoc = 72,
        fileExchng = 73,
        mateContragent = 74,
        Государственный = DPGroup, // one kind: AutoSendComRep picks the state address Mailer.Send seeks as DPGroup
        Authority = 76
    }
}
