// Stand-in for TXTextControl.TextFrameCollection: the text frames of a document and the one being edited.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace TXTextControl
{
	public class TextFrameCollection : IEnumerable
	{
		internal readonly List<TextFrame> Items = new List<TextFrame>();
		internal TextFrame Active;

		/// <summary>The activated frame, or null.</summary>
		public TextFrame GetItem() => Active;

		public TextFrame GetItem(int id) => Items.FirstOrDefault(f => f.ID == id);

		/// <summary>Ends editing in the activated frame; false when none was activated.</summary>
		public bool DeactivateItem()
		{
			bool wasActive = Active != null;
			Active = null;
			return wasActive;
		}

		public IEnumerator GetEnumerator() => Items.ToList().GetEnumerator();
	}
}
