using DMF.Document.MetaInfo;

namespace DMF.DocEngine
{
	/// <summary>
	/// Turns stored field text into printed text.
	/// </summary>
	public interface IDocValueFormatter
	{
		string GetFormattedValue(PropertyXInfo pInfo, string value);
	}
}
