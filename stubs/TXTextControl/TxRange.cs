// Part of the TX Text Control stand-in: a span of document text that follows edits.
namespace TXTextControl
{
	internal class TxRange
	{
		public TxRange(int start, int length, bool container)
		{
			Start = start;
			Length = length;
			Container = container;
		}

		/// <summary>Zero-based position of the first character.</summary>
		public int Start;
		public int Length;
		/// <summary>A container (table cell, format run) takes text typed at its edges; a field or anchor takes only text typed inside it.</summary>
		public readonly bool Container;
		public int End => Start + Length;
	}
}
