/*
 * Unwraps government mail payloads. The GetNakedData overloads repeatedly detect the buffer's
 * layer type and strip transport envelopes, signatures (collecting signer certificates), CAdES
 * signatures, timestamps and LZMA-packed XML until bare data remains. Encrypted or ZPOST buffers
 * come back still wrapped. CheckIfBlobZip recognises a ZIP blob either by a text marker, which it
 * strips in place, or by a leading four-byte pattern. UnpackZip reads one entry of an open archive
 * into memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;

using ZvitInterface;
using ZvitInterface.Mail;
using static ZvitInterface.ObjHelper;
using ZvitInterface.RTFDoc;
using ZvitInterface.UniCrypt;
using ICSharpCode.SharpZipLib.Zip;
using System.IO;
using ZvitShared.MessageParsing;
using ZvitShared.Helpers;
using ZvitShared.GUIDispatchers;
using static ZvitData.MailAddrBookDS;
using DMF.Config;

namespace ZvitShared.Helpers
{
    public class GovMailFilterHelper
    {
        #region Nested Types

        /// <summary>
        /// Plain data holder with public fields and no logic.
        /// </summary>
        public class KvtDataGov
        {
            public string FileName;
            public DocSendStt SendStt;
            public string Comment;
            public byte[] Body; // зпакованный кложденный файл
            public byte[] DocBody; // mime body
            public ZvitInterface.Mail.MailHeader MailHeader;
            public ZvitInterface.Mail.MailHeader.StType StType;
            public ExchangeMsgWay ExchageMsgWay;
            public Int32 KvtNum;
        }
        #endregion Nested Types
        #region Static Fields

        /// <summary>
        /// The marker is "PACKED_ZIP" followed by a zero byte, encoded in code page 1251, which
        /// gives 11 bytes.
        /// </summary>
        static byte[] ZIP_SIGNATURE = System.Text.Encoding.GetEncoding(1251).GetBytes("PACKED_ZIP\x0");
        #endregion Static Fields
        #region Methods

        /// <summary>
        /// Reads the whole entry into memory in chunks of up to 1 MB. The loop ends when Read
        /// returns zero or less.
        /// </summary>
        public static byte[] UnpackZip(ZipFile zipFile, ZipEntry zipEntry)
        {
            byte[] result = null;
            using (Stream entryStream = zipFile.GetInputStream(zipEntry))
            using (MemoryStream ms = new MemoryStream())
            {
                while (entryStream.CanRead)
                {
                    // определяется буфер размером 1 МБ
                    byte[] buf = new byte[1024 * 1024];
                    int count = entryStream.Read(buf, 0, buf.Length);
                    if (count <= 0) break;
                    ms.Write(buf, 0, count);
                }
                result = ms.ToArray();
            }

            return result;
        }

        /// <summary>
        /// blob is passed by ref because a marker prefix is cut off and blob is replaced by the
        /// remainder. Comparisons index blob directly, so blob needs at least as many bytes as each
        /// comparison reads.
        /// </summary>
        public static bool CheckIfBlobZip(ref byte[] blob)
        {
            byte[,] checkBuff = { { 0x50, 0x4B, 0x03, 0x04 },
                                  { 0x50, 0x4B, 0x05, 0x06 },
                                  { 0x50, 0x4B, 0x07, 0x08 } };

            bool result = false;
            int i = 0;
            byte[] abuf;
            // Counts how many leading bytes match the marker, stopping at the first mismatch.
            for (; i < ZIP_SIGNATURE.Length; i++)
            {
                if (ZIP_SIGNATURE[i] != blob[i])
                    break;
            }
            // If the marker does not match fully, the first four bytes are compared against each
            // row of checkBuff, and any full row match returns true with blob unchanged.
            if (i < ZIP_SIGNATURE.Length)
            {
                for (int j = 0; j < checkBuff.GetLength(0); j++)
                {
                    for (i = 0; i < checkBuff.GetLength(1); i++)
                    {
                        if (checkBuff[j, i] != blob[i])
                            break;
                    }
                    if (i == checkBuff.GetLength(1))
                    {
                        result = true;
                        break;
                    }
                }
            }
            else
            {
                // Example: a 20-byte blob that starts with the 11-byte marker becomes its last 9
                // bytes. The remainder is not checked against the patterns.
                result = true;
                abuf = new byte[blob.Length - i];
                Array.Copy(blob, i, abuf, 0, abuf.Length);
                blob = abuf;
            }

            return result;
        }

        /// <summary>
        /// Unwraps fully and discards the signer certificates.
        /// </summary>
        public static byte[] GetNakedData(byte[] sdata)
        {
            List<byte[]> signersCert;
            return GetNakedData(sdata, false, out signersCert);
        }

        public static byte[] GetNakedData(byte[] sdata, bool stopAtPacked)
        {
            List<byte[]> signersCert;
            return GetNakedData(sdata, stopAtPacked, out signersCert);
        }

        public static byte[] GetNakedData(byte[] sdata, out List<byte[]> signersCert)
        {
            return GetNakedData(sdata, false, out signersCert);
        }

        /// <summary>
        /// With stopAtPacked, a packed XML layer is returned still compressed. signersCert stays
        /// null unless a signature or CAdES layer is passed. If type detection fails, the data is
        /// returned as it stands at that point.
        /// </summary>
        public static byte[] GetNakedData(byte[] sdata, bool stopAtPacked, out List<byte[]> signersCert)
        {
            USCBuffType bufType = USCBuffType.ctTypeNakedData;
            byte[] data = sdata;
            signersCert = null;
            List<UATSInfo> tsInfos = null;
            Int32 retValue = UniCryptWrapper.Buffer_GetTypeEx(sdata, ref bufType);
            List<byte[]> cadesCerts = null;
            byte[] signerCert = null;
            while (retValue == 0 && bufType != USCBuffType.ctTypeNakedData)
            {
                if (bufType == USCBuffType.ctTypePackedXML && stopAtPacked)
                    break;

                switch (bufType)
                {
                    case USCBuffType.ctTypeTransportable:
                        // Failures of transport, signature and CAdES steps are logged and return
                        // an empty array, not null.
                        if (UniCryptWrapper.SkipTransportable(data, ref data) != 0)
                        {
                            Logger.LogError("Helper.GetNakedData", "SkipTransportable");
                            return new byte[0];
                        }
                        break;
                    case USCBuffType.ctTypeSignedData:
                    case USCBuffType.ctTypePureSignature:
                    case USCBuffType.ctTypeSignedDataTSP:
                        if (UniCryptWrapper.SignCheckValid(data, ref data, ref signerCert) != 0)
                        {
                            Logger.LogError("Helper.GetNakedData", "Не вдалося ініціалізувати процес криптоперетворень.");
                            return new byte[0];
                        }
                        // The list is created when a signature layer is seen, even if that layer
                        // yields no certificate.
                        if (signersCert == null)
                            signersCert = new List<byte[]>();
                        if (signerCert != null)
                            signersCert.Add(signerCert);
                        break;
                    case USCBuffType.ctTypeCades:
                        if (UniCryptWrapper.CadesCheckSign(data, ref cadesCerts, ref tsInfos, ref data) != 0)
                        {
                            Logger.LogError("Helper.GetNakedData", "Помилка розбору CADES підпису.");
                            return new byte[0];
                        }
                        if (signersCert == null)
                            signersCert = new List<byte[]>();
                        if (cadesCerts != null)
                            signersCert.AddRange(cadesCerts);
                        break;
                    case USCBuffType.ctTypeTimestampP:
                        // Timestamp and unpacking failures throw rather than return an empty
                        // array.
                        if (UniCryptWrapper.Timestamp_RemoveP(data, out data) != 0)
                            throw new Exception("Timestamp_RemoveP error");
                        break;
                    case USCBuffType.ctTypePackedXML:
                        byte[] unpacked;
                        if (!ZipPacker.UnpackXmlLZMA(data, out unpacked))
                            throw new Exception("UnPackXML error");
                        data = unpacked;
                        break;
                    case USCBuffType.ctTypeEncryptedData:
                        // Encrypted and ZPOST layers are left as they are and returned at once.
                        return data;
                    case USCBuffType.ctTypeZPostTransportable:
                        return data;
                }

                // Each pass re-detects the type of the newly stripped data.
                retValue = UniCryptWrapper.Buffer_GetTypeEx(data, ref bufType);
            }
            return data;
        }
        #endregion
    }
}
