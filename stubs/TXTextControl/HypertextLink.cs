// Stand-in for TXTextControl.HypertextLink: a link in the text and where it points.
namespace TXTextControl
{
	public class HypertextLink
	{
		public HypertextLink(string target)
		{
			Target = target;
		}

		public string Target { get; }
	}
}
