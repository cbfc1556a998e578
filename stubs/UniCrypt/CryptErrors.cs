// Stand-in for the result codes of the native crypto library wrapper (see UniCryptWrapper.cs).
namespace ZvitInterface.UniCrypt
{
	/// <summary>Result codes of the UniCryptWrapper calls; 0 is success.</summary>
	public enum CryptErrors
	{
		OK = 0,
		InvalidData = 1,
		BADUNPACK = 2,
		ErrUnpack = 3,
		ErrUnBase64Tra = 4,
		NOCERTIFICATE = 5,
		NOPRIVATEKEY = 6,
		PrivateKey = 7,
		BADRECIPIENTCERT = 8,
		ERR_KEYPASSWORD = 9,
		ERR_BADKEYPASSWORD = 10,
		ERR_TOKEN_PASSINITLOGIN = 11,
		ERR_EMPTY_TOKEN_PASSWORD = 13,
		UE_VERIFY = 15,
		BadChain = 16,
		BDERR_NOT_TRUSTED_CERT_OR_CRL = 17,
		CADES_CERT_ROOT = 18,
		CRYPT_E_INVALID_OCSP = 19,
		ErrCAStateInvalid = 20,
		ENCERR_DEPOSITORY = 21,
		ALG_WITH_ID_NOT_FOUND = 22
	}
}
