namespace ZvitInterface
{
    /// <summary>
    /// Result codes of the bank exchange (RESULT of the transport header).
    /// </summary>
    public enum BankErrorCodes
    {
        None = 0,
        AnotheDigitalSign = 1,
        AppBankInteropErr = 2,
        AppNeedUpdate = 3,
        NoDataFound = 4
    }
}
