using System.Xml;

namespace ZvitInterface.CustomImport.Quavilor
{
	/// <summary>A bill (order response, ORDRSP); its positions may refer to price protocols.</summary>
	public class QuavilorLightBill : QuavilorLightDoc
	{
		public QuavilorLightBill(string fileName, bool isArchived) : base(fileName, isArchived)
		{
		}

		protected override void Load(XmlDocument xml)
		{
			LoadOrderLike(xml);
		}
	}
}
