using System.Linq;
using System.Text;
using System.Xml.Linq;
using DMF.Config;
using ZvitInterface;
using ZvitInterface.Mail;

namespace ZvitServer
{
	/// <summary>
	/// A query answered at once by a service behind the special operator (the central reference book, the register
	/// of VAT payers): a transport header followed by the query's XML, the answer likewise.
	/// </summary>
	internal static class SpecOpQuery
	{
		/// <summary>The answer's XML; null when the server could not be reached or answered with an error.</summary>
		public static XElement Ask(long idUser, string sdoAddr, TTransHd hd, XElement query)
		{
			ISpecOp specOp = DMFEnvironment.GetObject<ISpecOp>();
			byte[] answer;
			try
			{
				byte[] block = hd.MakeBlock().Concat(Encoding.UTF8.GetBytes(query.ToString(SaveOptions.DisableFormatting))).ToArray();
				if ((specOp.TransBlock(idUser, sdoAddr, specOp.MakeUserId(hd.EDRPOU, hd.DEPT), block, out answer) & 0x80000000L) != 0 || answer == null)
					return null;
			}
			finally
			{
				specOp.Release();
			}
			return Parse(answer);
		}

		/// <summary>The XML of an answer, with or without its transport header; null when it holds none.</summary>
		public static XElement Parse(byte[] answer)
		{
			byte[] body = answer;
			if (answer == null || answer.Length == 0 || answer[0] != (byte)'<' && !new TTransHd().ParseBlock(answer, out body))
				return null;
			try
			{
				return XElement.Parse(Encoding.UTF8.GetString(body));
			}
			catch (System.Xml.XmlException)
			{
				return null;
			}
		}
	}
}
