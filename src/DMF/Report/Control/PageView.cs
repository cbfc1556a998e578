namespace DMF.Report.Control
{
	/// <summary>
	/// A page of a report view; sender of the page events.
	/// </summary>
	public class PageView
	{
		public PageView(int page)
		{
			Page = page;
		}

		/// <summary>1-based page number.</summary>
		public int Page { get; private set; }
	}
}
