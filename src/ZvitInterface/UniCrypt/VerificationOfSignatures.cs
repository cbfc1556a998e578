namespace ZvitInterface.UniCrypt
{
    /// <summary>
    /// Result of verifying the signatures of a document.
    /// </summary>
    public enum VerificationOfSignatures
    {
        None = 0,
        CorrectSignature = 1,
        IncorrectSignature = 2,
        NotSign = 3,
        SignCorrupted = 4,
        SignErrorOfVerific = 5,
        SignFaultWrongCert = 6,
        SignNotExists = 7,
        SignOk = 8,
        SignSignBad = 9,
        SignSignCorrect = 10,
        SignedButCertFault = 11
    }
}
