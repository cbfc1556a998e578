/*
 * Signs byte strings with a certificate that a freshly created test authority issues, then checks
 * that they parse, unwrap and verify, and that a one-bit change in the signed buffer makes
 * verification fail. SignedAct builds the shared signed input for the later tests. Authority roots
 * are registered through UCCert.AddTrustedRoot before signing. One test repeats parsing in a
 * separate application domain whose crypto layer is initialised without a root folder. IndexOf
 * locates the embedded plain data so that tampering hits the content bytes.
 */
using System;
using System.Linq;
using System.Text;
using DMF.Config;
using Xunit;
using ZvitInterface;
using ZvitInterface.MessageParsingData;
using ZvitInterface.UniCrypt;
using ZvitShared.Helpers;
using ZvitShared.MessageParsing;

namespace ZvitShared.Tests
{
	/// <summary>
	/// A document signed with a key the certificate authority issued, verified, and a tampered copy refused.
	/// </summary>
	public class SignTests : DatabaseTest
	{
		[Fact]
		public void SignedDocumentVerifiesAndTamperedCopyFails()
		{
			// Configuration is loaded before any key or certificate is created.
			CurrentConfig.LoadConfig(AppConfig.IFacesConfigFile);
			byte[] caSk = UCCert.CreateKey("ca");
			// Null issuer arguments make the authority's certificate self-issued; it must be a
			// trusted root before the user's certificate can verify.
			byte[] ca = new UCCert { Name = "Test CA" }.Issue(caSk, "ca", null, null, null);
			UCCert.AddTrustedRoot(ca);
			byte[] sk = UCCert.CreateKey("pwd");
			byte[] cert = new UCCert { Name = "Petrenko Ivan", EDRPOU = "12345678", DRFO = "1234567890" }.Issue(sk, "pwd", ca, caSk, "ca");
			byte[] data = Encoding.ASCII.GetBytes("Act No 17 for 1000.00");

			// Zero is the success code; the CAdES signature carries the data itself, which
			// ParseOpBlock later reads back as text.
			Assert.Equal(0, SignHelper.MakeSignWithTSP(new CtxDetached(), data, out byte[] signed, sk, null, cert, "pwd", false,
				ZFormPart.DOCSS, true, false, 0, SubSystems.NotSet, useCadesSign: true));

			DocOpParser.ParseOpBlock(signed, false, out string signers, out OpInfo info);
			Assert.Contains("Petrenko Ivan", signers);
			Assert.Equal("Act No 17 for 1000.00", info.Text);
			// an XML document declaring its encoding in upper case is read as UTF-8
			string xml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ACT>Акт № 17</ACT>";
			Assert.Equal(0, SignHelper.MakeSignWithTSP(new CtxDetached(), Encoding.UTF8.GetBytes(xml), out byte[] signedXml, sk, null, cert, "pwd", false,
				ZFormPart.DOCSS, true, false, 0, SubSystems.NotSet, useCadesSign: true));
			DocOpParser.ParseOpBlock(signedXml, false, out _, out OpInfo xmlInfo);
			Assert.Equal(xml, xmlInfo.Text);
			// The untouched buffer is checked first, so the failure below can only come from the
			// flipped bit.
			Assert.True(DocSignStatusProc.CheckTotalDoc(signed, null, new SignCheckParams(), 0, out _, out _));

			// Offset 4 is the 'N' of "Act No", so 0x4E becomes 0x4F ('O') inside the signed
			// content.
			signed[IndexOf(signed, data) + 4] ^= 1;
			Assert.False(DocSignStatusProc.CheckTotalDoc(signed, null, new SignCheckParams(), 0, out StringBuilder result, out _));
			// On failure the result text is not empty.
			Assert.NotEqual("", result.ToString());
		}

		/// <summary>"Act No 17" signed (CAdES) by the seller's key that the certificate authority issued.</summary>
		private byte[] SignedAct(out Ctx ctx)
		{
			ctx = AddOrg("Seller", "12345678");
			CertSk key = AddSigningKey(ctx, "1234567890");
			Assert.Equal(0, SignHelper.MakeSignWithTSP(ctx, Encoding.ASCII.GetBytes("Act No 17"), out byte[] signed, key.Sk, null, key.Cert, "pwd", false,
				ZFormPart.DOCSS, true, false, 0, SubSystems.NotSet, useCadesSign: true));
			return signed;
		}

		[Fact]
		public void CadesSignatureIsUnwrappedAndReportedCorrect()
		{
			byte[] signed = SignedAct(out Ctx ctx);

			Assert.Equal(0, UnwrapUtils.SkipSign(signed, out byte[] data, out string inn, out _));
			Assert.Equal("Act No 17", Encoding.ASCII.GetString(data));
			Assert.Equal("1234567890", inn);
			Assert.Equal("Підписи на документі вірні", UnwrapUtils.ChekSignBuf(ctx, signed, DateTime.Now));
		}

		/// <summary>A process started as the programs start (Init without a folder of roots) trusts the authority's root from the machine's store.</summary>
		[Fact]
		public void ProgramStartedWithoutRootFolderVerifiesTheAuthoritysSigner()
		{
			byte[] signed = SignedAct(out _);
			// The new domain reuses the current setup, so the same assemblies load but static
			// crypto state starts fresh.
			AppDomain program = AppDomain.CreateDomain("program", null, AppDomain.CurrentDomain.SetupInformation);
			try
			{
				program.SetData("signed", signed);
				// The callback is static, and the buffer and text cross the domain boundary
				// through SetData and GetData.
				program.DoCallBack(ParseAsTheProgram);
				Assert.Equal("Act No 17", program.GetData("text"));
			}
			finally
			{
				// Unloading in finally drops the domain even when an assertion fails.
				AppDomain.Unload(program);
			}
		}

		private static void ParseAsTheProgram()
		{
			UniCryptWrapper.Init(null, null, false);
			DocOpParser.ParseOpBlockValidateSigners((byte[])AppDomain.CurrentDomain.GetData("signed"), false, out OpInfo info);
			AppDomain.CurrentDomain.SetData("text", info.Text);
		}

		[Fact]
		public void TamperedCadesSignatureIsReportedBad()
		{
			byte[] signed = SignedAct(out Ctx ctx), data = Encoding.ASCII.GetBytes("Act No 17");

			signed[IndexOf(signed, data) + 4] ^= 1;
			Assert.Equal("Підписи на документі неправильні", UnwrapUtils.ChekSignBuf(ctx, signed, DateTime.Now));
		}

		private static int IndexOf(byte[] buf, byte[] part)
		{
			// The bound keeps the compared window inside the buffer; an empty part matches at 0.
			for (int i = 0; i + part.Length <= buf.Length; i++)
			{
				if (buf.Skip(i).Take(part.Length).SequenceEqual(part))
				{
					return i;
				}
			}
			// Reaching here means the data is not stored in plain form inside the buffer.
			throw new ArgumentException("The data is not in the buffer.");
		}
	}
}
