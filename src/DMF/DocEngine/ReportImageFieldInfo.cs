using System;
using DMF.Document.MetaInfo;

namespace DMF.DocEngine
{
	/// <summary>
	/// An image field of a template (IMGFIELDn); "ImageType" = "User" marks images the user puts in.
	/// </summary>
	public class ReportImageFieldInfo
	{
		public ReportImageFieldInfo(PropertyXInfo info)
		{
			Name = info.Name;
			ImageType = info.ExtendedProperties.Contains("ImageType") ? Convert.ToString(info.ExtendedProperties["ImageType"]) : null;
		}

		public string Name { get; private set; }
		public string ImageType { get; private set; }

		public bool UserImageField
		{
			get { return string.Equals(ImageType, "User", StringComparison.OrdinalIgnoreCase); }
		}
	}
}
