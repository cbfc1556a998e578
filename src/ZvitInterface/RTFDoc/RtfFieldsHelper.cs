namespace ZvitInterface.RTFDoc
{
	using System.Text;
	using System.Text.RegularExpressions;

	/// <summary>
	/// Fields of RTF templates. A field is its name between FieldLeftChar and FieldRightChar ("[NAME]");
	/// templates of the old notation write it as "&lt;&lt;NAME&gt;&gt;".
	/// </summary>
	public static class RtfFieldsHelper
	{
		public const string FieldLeftChar = "[";
		public const string FieldRightChar = "]";

		const string RtfLeft = "[";
		const string RtfRight = "]";
		static readonly Regex OldField = new Regex(@"<<\s*([A-Za-z_][A-Za-z0-9_]*)\s*>>");

		/// <summary>"[NAME]" gives "NAME"; text without the field characters is returned trimmed.</summary>
		public static string RemoveLeftAndRightCharField(string text)
		{
			return (text ?? string.Empty).Replace(FieldLeftChar, string.Empty).Replace(FieldRightChar, string.Empty).Trim();
		}

		/// <summary>
		/// Brings the fields of RTF text to the current notation. The old CHARCODE and DOCNAME fields
		/// are replaced by the template's char code and document name when these are given.
		/// </summary>
		public static string ReplaceOldFields(string rtf, string charCode, string docName)
		{
			if (string.IsNullOrEmpty(rtf))
				return rtf;
			return OldField.Replace(rtf, m =>
			{
				string name = m.Groups[1].Value;
				if (charCode != null && name == "CHARCODE")
					return RtfText(charCode);
				if (docName != null && name == "DOCNAME")
					return RtfText(docName);
				return RtfLeft + name + RtfRight;
			});
		}

		static string RtfText(string text)
		{
			StringBuilder sb = new StringBuilder();
			foreach (char c in text)
			{
				if (c == '\\' || c == '{' || c == '}')
					sb.Append('\\').Append(c);
				else if (c < 0x80)
					sb.Append(c);
				else
					sb.Append("\\u").Append((short)c).Append('?');
			}
			return sb.ToString();
		}
	}
}
