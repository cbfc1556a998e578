/*
 * Computes the MD5 hash of a byte array, treating null as empty.
 */
using System.Security.Cryptography;

namespace ZvitInterface.Utl
{
	public static class ZvitMD5
	{
		public static byte[] ComputeHash(byte[] input)
		{
			using (MD5 md5 = MD5.Create())
				return md5.ComputeHash(input ?? new byte[0]);
		}
	}
}
