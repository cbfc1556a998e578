using System.Xml;

namespace ZvitInterface.CustomImport.Quavilor
{
	/// <summary>
	/// An invoice note (despatch advice, DESADV): number E1EDL20/VBELN, positions E1EDL24/POSNR,
	/// each referring to a bill position (VGBEL, VGPOS).
	/// </summary>
	public class QuavilorLightInvoice : QuavilorLightDoc
	{
		public QuavilorLightInvoice(string fileName) : base(fileName, false)
		{
		}

		protected override void Load(XmlDocument xml)
		{
			Num = Text(xml.SelectSingleNode("//E1EDL20/VBELN"));
			foreach (XmlNode pos in xml.SelectNodes("//E1EDL24"))
			{
				string posNum = Text(pos.SelectSingleNode("POSNR"));
				if (string.IsNullOrEmpty(posNum))
					continue;
				PosList.Add(posNum);
				string billNum = Text(pos.SelectSingleNode("VGBEL"));
				if (!string.IsNullOrEmpty(billNum) && !PosNumList.ContainsKey(posNum))
					PosNumList.Add(posNum, new[] { billNum, Text(pos.SelectSingleNode("VGPOS")) });
			}
		}
	}
}
