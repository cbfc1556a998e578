namespace ZvitInterface.UniCrypt
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using ICSharpCode.SharpZipLib.Zip;
	using SharpCompress.Compressors.LZMA;

	/// <summary>
	/// Packing of data with LZMA, and unpacking of zip archives.
	/// Raw LZMA data is the 5 bytes of coder properties, the unpacked length (8 bytes, little-endian)
	/// and the LZMA stream; packed data is the signature "PACKED_XML" with a zero byte, followed by raw LZMA data.
	/// </summary>
	public static class ZipPacker
	{
		static readonly byte[] Signature = System.Text.Encoding.GetEncoding(1251).GetBytes("PACKED_XML\0");

		/// <summary>Whether the stream starts with packed data; its position is kept.</summary>
		public static bool CheckStreamPacked(Stream stream)
		{
			long pos = stream.Position;
			byte[] head = new byte[Signature.Length];
			int read = stream.Read(head, 0, head.Length);
			stream.Position = pos;
			return read == head.Length && StartsWithSignature(head);
		}

		public static void PackLZMA(byte[] data, out byte[] packed)
		{
			PackXmlLZMA(data, out packed);
		}

		/// <summary>Unpacks packed data; packed gets null when data is not packed or is damaged.</summary>
		public static void UnpackLZMA(byte[] data, out byte[] unpacked)
		{
			if (!UnpackXmlLZMA(data, out unpacked))
				unpacked = null;
		}

		public static bool PackXmlLZMA(byte[] data, out byte[] packed)
		{
			packed = null;
			if (data == null)
				return false;
			byte[] raw = PackRawLZMA(data);
			packed = new byte[Signature.Length + raw.Length];
			Signature.CopyTo(packed, 0);
			raw.CopyTo(packed, Signature.Length);
			return true;
		}

		/// <summary>
		/// Unpacks packed data. When data is not packed or can't be unpacked, returns false and
		/// unpacked gets data itself.
		/// </summary>
		public static bool UnpackXmlLZMA(byte[] data, out byte[] unpacked)
		{
			unpacked = data;
			if (data == null || data.Length < Signature.Length || !StartsWithSignature(data))
				return false;
			try
			{
				unpacked = UnpackRawLZMA(data, Signature.Length);
				return true;
			}
			catch (Exception ex) when (ex is IOException || ex is ArgumentException || ex is InvalidOperationException || ex is IndexOutOfRangeException)
			{
				unpacked = data;
				return false;
			}
		}

		public static byte[] UnpackRawLZMA(byte[] data)
		{
			return UnpackRawLZMA(data, 0);
		}

		/// <summary>The files of a zip archive by their names; null when data is not a zip archive.</summary>
		public static Dictionary<string, byte[]> UnpackZipInMemory(byte[] data)
		{
			try
			{
				Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
				using (ZipFile zip = new ZipFile(new MemoryStream(data)))
				{
					foreach (ZipEntry entry in zip)
					{
						if (!entry.IsFile)
							continue;
						using (Stream s = zip.GetInputStream(entry))
						using (MemoryStream ms = new MemoryStream())
						{
							s.CopyTo(ms);
							files[entry.Name] = ms.ToArray();
						}
					}
				}
				return files;
			}
			catch (ZipException)
			{
				return null;
			}
		}

		public static byte[] PackRawLZMA(byte[] data)
		{
			using (MemoryStream output = new MemoryStream())
			{
				using (MemoryStream packed = new MemoryStream())
				{
					byte[] props;
					using (LzmaStream lzma = new LzmaStream(new LzmaEncoderProperties(), false, packed))
					{
						props = lzma.Properties;
						lzma.Write(data, 0, data.Length);
					}
					output.Write(props, 0, props.Length);
					output.Write(BitConverter.GetBytes((long)data.Length), 0, 8);
					byte[] body = packed.ToArray();
					output.Write(body, 0, body.Length);
				}
				return output.ToArray();
			}
		}

		static byte[] UnpackRawLZMA(byte[] data, int offset)
		{
			if (data == null || data.Length < offset + 13)
				throw new InvalidDataException("No LZMA header.");
			byte[] props = new byte[5];
			Array.Copy(data, offset, props, 0, 5);
			long size = BitConverter.ToInt64(data, offset + 5);
			using (MemoryStream input = new MemoryStream(data, offset + 13, data.Length - offset - 13))
			using (LzmaStream lzma = new LzmaStream(props, input, input.Length, size))
			using (MemoryStream output = new MemoryStream())
			{
				lzma.CopyTo(output);
				return output.ToArray();
			}
		}

		static bool StartsWithSignature(byte[] data)
		{
			for (int i = 0; i < Signature.Length; i++)
				if (data[i] != Signature[i])
					return false;
			return true;
		}
	}
}
