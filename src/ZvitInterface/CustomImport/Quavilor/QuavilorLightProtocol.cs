using System.Xml;

namespace ZvitInterface.CustomImport.Quavilor
{
	/// <summary>
	/// A price protocol (INVOIC). A main protocol refers to bills with its positions; the others
	/// are the protocols that bills refer to.
	/// </summary>
	public class QuavilorLightProtocol : QuavilorLightDoc
	{
		public QuavilorLightProtocol(string fileName, bool isArchived) : base(fileName, isArchived)
		{
		}

		public bool MainProtocol => PosNumList.Count > 0;

		protected override void Load(XmlDocument xml)
		{
			LoadOrderLike(xml);
		}
	}
}
