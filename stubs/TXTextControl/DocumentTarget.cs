// Stand-in for TXTextControl.DocumentTarget: a named place in the text (an RTF bookmark).
namespace TXTextControl
{
	public class DocumentTarget
	{
		private static int _LastId;

		internal readonly TxRange Range;

		internal DocumentTarget(TxDocument doc, int position, string targetName)
		{
			Range = doc.Track(position, 0, false);
			TargetName = targetName;
			ID = System.Threading.Interlocked.Increment(ref _LastId);
		}

		internal string TargetName { get; }
		public int ID { get; set; }

		/// <summary>One-based text position.</summary>
		public int Start => Range.Start + 1;
	}
}
