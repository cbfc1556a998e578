namespace ZvitInterface.Utl
{
	using System.Text;

	/// <summary>
	/// The DOS code page 866 with the Ukrainian letters in place of the Russian-only ones (code page 1125).
	/// </summary>
	public static class Encoding866
	{
		const string Upper =
			"АБВГДЕЖЗИЙКЛМНОПРСТУФХЦЧШЩЪЫЬЭЮЯабвгдежзийклмноп" +
			"░▒▓│┤╡╢╖╕╣║╗╝╜╛┐└┴┬├─┼╞╟╚╔╩╦╠═╬╧╨╤╥╙╘╒╓╫╪┘┌█▄▌▐▀" +
			"рстуфхцчшщъыьэюяЁёҐґЄєІіЇї·√№¤■\u00A0";

		/// <summary>Decodes count bytes of buf from index.</summary>
		public static string UkrGetString(byte[] buf, int index, int count)
		{
			StringBuilder sb = new StringBuilder(count);
			for (int i = index; i < index + count; i++)
			{
				byte b = buf[i];
				sb.Append(b < 0x80 ? (char)b : Upper[b - 0x80]);
			}
			return sb.ToString();
		}
	}
}
