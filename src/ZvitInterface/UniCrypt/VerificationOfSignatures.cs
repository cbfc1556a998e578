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
        /// <summary>The same as NotSign: the check sets NotSign, the text of the result reads SignNotExists.</summary>
        SignNotExists = NotSign,
        SignOk = 8,
        /// <summary>The same as SignFaultWrongCert, as the check sets it.</summary>
        SignSignBad = SignFaultWrongCert,
        /// <summary>The same as SignedButCertFault, which the check sets for a good signature whose certificate is in force.</summary>
        SignSignCorrect = SignedButCertFault,
        SignedButCertFault = 11
    }
}
