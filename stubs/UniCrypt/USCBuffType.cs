// Stand-in for the buffer types of the native crypto library wrapper (see UniCryptWrapper.cs).
namespace ZvitInterface.UniCrypt
{
	/// <summary>
	/// Kind of a buffer as Buffer_GetType finds it. The code names the same kinds in several naming
	/// schemes; names of one kind share its value. Kinds the stand-in never produces get values of their own.
	/// </summary>
	public enum USCBuffType
	{
		// plain data: no container marker
		Undefined = 0, UAKI_BT_INT_UNDEF = 0, INFOTYPE_UNDEFINED = 0, ucNone = 0, uscbtNone = 0, UNKNOWN = 0,
		bbtUnknown = 0, ctTypeNakedData = 0, BUF_ERROR = 0, CM_BT_ERROR = 0,

		// signed container (data attached, signer's certificate inside)
		PKCS7SignedData = 2, UAKI_BT_SIGNED = 2, INFOTYPE_SIGNED = 2, ucP7_Sign = 2, uscbtPkcs7 = 2, bbtCMSSignedData = 2,
		ctTypeSignedData = 2, BUF_SIGNED = 2, CM_BT_SIGN_WRAPPED = 2, DSign = 2, PKCS7_OID = 2, P7S = 2,

		// encrypted container
		PKCS7EncryptedData = 3, UAKI_BT_ENCRYPTED_PB = 3, ucCrypt = 3, BUF_UNI_CRYPT = 3, ctTypeEncryptedData = 3,
		bbtEnvelopedData = 3, Cipher = 3, ENCRYPTED = 3, P7M = 3,

		// time-stamped data
		UATimestamp = 5, UAKI_BT_TIMESTAMP = 5, ucP7_TimeTag = 5, BUF_TIMESTAMP = 5, ctTypeTimestampP = 5,
		CM_BT_TIMESTAMP_WRAPPED = 5, bbtTimestamp = 5, TIMESTAMP_RESP = 5, INFOTYPE_SIGNEDTIMECLEANUP = 5,

		// LZMA-packed data (ZipPacker)
		Packed = 7, ucPacked = 7, ctTypePackedXML = 7, INFOTYPE_PACKED = 7, CM_BT_COMPRESSED = 7, LZMA = 7, FILE = 7,
		BUF_PACKAGE_BOX = 7, bbtCompoundData = 7, PUBLIC_PACK_BLOCK = 7,

		// certificate followed by data
		Cert = 8, ucCERTIF = 8, BUF_ADR_BOX = 8,

		// transport header block ("TRANSPORTABLE")
		PackedBlock = 14, ucTransportable = 14, BUF_TRANSPORT = 14, ctTypeTransportable = 14, INFOTYPE_TRANSPORTABLE = 14,
		bbtZMessage = 14, ASN1 = 14, MedBin = 14, CM_BT_PACKET_BLOCK = 14,

		// post transport block ("ZPOSTTRANSPORTABLE"): the transport header of a special-operator block
		UCPost = 15, ucPostTransportable = 15, BUF_ZTRANS_BOX = 15, ctTypeZPostTransportable = 15, UAKI_BT_INT_BASE64 = 15,
		PKCS7AndCert = 15, bbtSpecOp = 15,

		// CAdES signed container
		PKCS7CAdESBesSignedData = 1000, ucCADES = 1000, BUF_CADES_SIGNED = 1000, ctTypeCades = 1000, uscbtCades = 1000,
		CadesBES = 1000, CADES_BES = 1000,

		// CAdES encrypted container
		UAKI_BT_CADES_ENV_ENCRYPTED = 1001, BUF_CADES_CRYPT = 1001, ucPackedEnc = 1001,

		// EDI message (cEDI_MEDOC_XCHG)
		EDIFACT_UNB = 2000, ucEDI = 2000, BUF_EDI_MESSAGE = 2000,

		Zip = 100, PKCS7EncrDataAndZip, Enveloped, PKCS7SignDataAndZip, UATimestampRequest, UATimestampRequestResponse,
		INFOTYPE_ENVELOPED, INFOTYPE_SIGNEDTIME, INFOTYPE_ENCRYPTEDKEYED, INFOTYPE_BANKING, DStream,
		BUF_USC_CRYPT, BUF_IVK_CRYPT, BUF_DECRLWED_TIMESTAMP, BUF_BASE64_TIMESTAMP, BUF_DECRLWED_SIGNED, BUF_BASE64_SIGN, BUF_CORRECT,
		ctTypePureSignature, ctTypeSignedDataTSP, ctTypePureTSP, ctTypePackedXMLTSP, DETACHED, CADESATTR_OID, TIMESTAMP_REQ, TIMESTAMP_BASE64,
		bbtTimestampedSignedData, bbtEnvelopedOrSignedData, bbtEnvelopedTimedData, bbtEnvelopedDataEx, bbtEnvelopedDataEx1,
		bbtExtTimestamp, bbtSignedTimestamp, bbtStampedDataEx, bbtStampedDataEx1, bbtBinaryPackage, bbtContainerV2, bbtACSBlockV1,
		bbtPFXData, bbtPFXDataEx, bbtPFXDataEx1, bbtAttrCertInfo, bbtPFXDataUA, bbtSignedPFXDataUA, bbtProgressMessage
	}
}
