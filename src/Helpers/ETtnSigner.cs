/*
 * Signs an e-TTN XML declaration and embeds the signature back into it. The SIGN_ENVELOPE element
 * under DECLAR is canonicalized and its STATE attribute read, and the canonical bytes are signed
 * through UniCryptWrapper. The first signature is then taken from the CAdES result and appended,
 * base64-encoded, as a SIGNATURE element whose OWNER follows the envelope state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using ZvitData;
using ZvitInterface;
using ZvitInterface.UniCrypt;
using ZvitShared.GUIDispatchers;

namespace ZvitShared.Helpers
{
   public class ETtnSigner
   {
      /// <summary>
      /// Returns 0 on success, with OutBuf holding the whole signed document. It returns 9 with
      /// OutBuf left as the input when the envelope or its STATE is missing, and passes any nonzero
      /// code from the crypto calls through unchanged.
      /// </summary>
      public static int MakeSignWithTSP(Ctx ctx, byte[] InBuf, out byte[] OutBuf, byte[] SKBuf, UADongleId token, byte[] CertBuf, string Pwd, bool ignoreTSPError,
         ZFormPart part, bool ignoreTSP, bool isCertReq, long idOrg, SubSystems subSys, bool isFreeForm, bool useCadesSign, bool forResponse, bool isBackground, bool forceTSP, StringBuilder protoBuilder)
      {
         string state;
         byte[] ss = GetSignData(InBuf, protoBuilder, out state);
         if (ss == null)
         {
            // The collected protocol is shown only in interactive mode, and only if GetSignData
            // recorded a message.
            if (!isBackground && protoBuilder.Length > 0)
               MsgBox.Show(protoBuilder.ToString(), MessageBoxIcon.Error);
            OutBuf = InBuf;
            return 9;
         }

         int res = UniCryptWrapper.MakeSign(ss, out OutBuf, SKBuf, token, CertBuf, Pwd, true, ctx.IdUser, true);
         if (res != 0)
            return res;

         byte[] OutBufCades;
         List<byte[]> signList;
         res = UniCryptWrapper.P7SFromCades(OutBuf, out OutBufCades, out signList);
         if (res != 0)
            return res;
         // Only the first signature from the converted container is embedded.
         OutBuf = signList[0];

         OutBuf = MakeSignedDoc(InBuf, OutBuf, state);

         return 0;
      }

      public static byte[] GetSignData(byte[] inBuf, StringBuilder protoBuilder, out string state)
      {
         XmlDocument xd = new XmlDocument();
         // Insignificant whitespace is dropped on load, so it does not reach the canonical bytes
         // that get signed.
         xd.PreserveWhitespace = false;
         using (MemoryStream stream = new MemoryStream(inBuf))
            xd.Load(stream);
         XmlNode xn = xd.SelectSingleNode("/DECLAR/SIGN_ENVELOPE");
         if (xn == null)
         {
            protoBuilder.AppendLine("е-ТТН: відсутній елемент DECLAR/SIGN_ENVELOPE");
            state = null;
            return null;
         }

         var sAttr = xn.Attributes?.GetNamedItem("STATE");
         state = sAttr != null ? sAttr.Value : null;
         if (string.IsNullOrEmpty(state))
         {
            protoBuilder.AppendLine("е-ТТН: відсутній елемент SIGN_ENVELOPE[STATE]");
            return null;
         }

         // Reloading the envelope's outer XML as its own document makes the inclusive C14N
         // transform cover only that element and its content.
         XmlDocument doc2 = new XmlDocument();
         doc2.LoadXml(xn.OuterXml);
         XmlDsigC14NTransform t = new XmlDsigC14NTransform();
         t.LoadInput(doc2);
         Stream s = t.GetOutput(typeof(Stream)) as Stream;
         byte[] c14nByteArray = new byte[s.Length];
         s.Read(c14nByteArray, 0, c14nByteArray.Length);
         return c14nByteArray;
      }

      public static byte[] MakeSignedDoc(byte[] inBuf, byte[] sign, string state)
      {
         XmlDocument xd = new XmlDocument();
         // Whitespace is kept here, so the rest of the declaration is returned with its original
         // layout.
         xd.PreserveWhitespace = true;
         using (MemoryStream stream = new MemoryStream(inBuf))
            xd.Load(stream);
         XmlNode xn = xd.SelectSingleNode("/DECLAR");
         if (xn == null)
            return null;

         XmlElement xn1 = xd.CreateElement("SIGNATURE");
         XmlAttribute xa1 = xd.CreateAttribute("OWNER");

         xn1.Attributes.Append(xa1);

         // The state is matched case-insensitively. Both transporter states map to the same owner,
         // and any other state leaves OWNER without a value.
         switch (state?.ToUpper())
         {
            case "ORIGINATOR_SIGNED": // Підписано відправником
               xa1.Value = "ORIGINATOR";
               break;
            case "TRANSPORTER_SIGNED_LOADED": // Підписано перевізником який завантажив ТТН
               xa1.Value = "TRANSPORTER_DRIVER";
               break;
            case "RECIPIENT_SIGNED": // Підписано отримувачем  - Одержувач документа прочитав та погоджується з переданими відомостями
               xa1.Value = "RECIPIENT";
               break;
            case "TRANSPORTER_SIGNED_UNLOADED": // Підписано перевізником який забрав ТТН
               xa1.Value = "TRANSPORTER_DRIVER";
               break;

         }

         XmlText xt1 = xd.CreateTextNode(Convert.ToBase64String(sign));
         xn1.AppendChild(xt1);
         // The signature element becomes the last child of DECLAR.
         xn.AppendChild(xn1);
         // Returned as UTF-8 text of InnerXml, whatever encoding the input declared; the
         // declaration is updated to name UTF-8.
         XmlDeclaration decl = xd.FirstChild as XmlDeclaration;
         if (decl != null)
            decl.Encoding = "utf-8";
         return Encoding.UTF8.GetBytes(xd.InnerXml);
      }
   }
}
