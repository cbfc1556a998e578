namespace ZvitInterface.Mail
{
	using System.Collections.Generic;
	using ZvitInterface.UniCrypt;

	/// <summary>
	/// Builds the block sent by mail: the data signed by the sender, the mail header in front of it,
	/// and the whole encrypted for the recipient. A step whose key or certificate is missing is skipped.
	/// </summary>
	public static class MailMsgBlock
	{
		/// <param name="rcvCert">Recipient's certificate the block is encrypted for.</param>
		/// <param name="cert">Sender's certificate.</param>
		/// <param name="crypt">Encrypt the block.</param>
		/// <param name="sign">Sign the data.</param>
		/// <param name="cades">Sign in CAdES form.</param>
		/// <returns>The block, or null when signing or encryption failed.</returns>
		public static byte[] MakeBlock(long idUser, MailHeader header, byte[] data, byte[] rcvCert = null, byte[] cert = null,
			byte[] sk = null, UADongleId token = null, string pwd = null, bool crypt = true, bool sign = true, bool cades = false)
		{
			byte[] block = Pack(idUser, header, data, cert, sk, token, pwd, sign, cades);
			if (block == null || !crypt || rcvCert == null || cert == null)
				return block;
			byte[] outBuf = null;
			return UniCryptWrapper.CryptEncrypt(idUser, block, ref outBuf, rcvCert, cert, sk, token, pwd) == 0 ? outBuf : null;
		}

		/// <summary>
		/// The same block encrypted for several recipients.
		/// </summary>
		public static byte[] MakeMULTIBlock(long idUser, MailHeader header, byte[] data, List<byte[]> rcvCerts, byte[] cert,
			byte[] sk, UADongleId token, string pwd, bool sign = true, bool cades = false)
		{
			byte[] block = Pack(idUser, header, data, cert, sk, token, pwd, sign, cades);
			if (block == null || rcvCerts == null || rcvCerts.Count == 0 || cert == null)
				return block;
			byte[] outBuf = null;
			return UniCryptWrapper.CryptEncrypt(idUser, block, ref outBuf, rcvCerts, cert, sk, token, pwd) == 0 ? outBuf : null;
		}

		static byte[] Pack(long idUser, MailHeader header, byte[] data, byte[] cert, byte[] sk, UADongleId token, string pwd, bool sign, bool cades)
		{
			if (data == null)
				return null;
			if (sign && cert != null && (sk != null || token != null))
			{
				if (UniCryptWrapper.MakeSign(data, out byte[] signed, sk, token, cert, pwd, false, idUser, cades) != 0)
					return null;
				data = signed;
			}
			if (header == null)
				return data;
			byte[] hd = header.GetBlock();
			byte[] res = new byte[hd.Length + data.Length];
			hd.CopyTo(res, 0);
			data.CopyTo(res, hd.Length);
			return res;
		}
	}
}
