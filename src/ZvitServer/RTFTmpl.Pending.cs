using System.Collections.Generic;
using System;
using ZvitData;
using ZvitInterface.RTFDoc;
using ZvitInterface;

namespace ZvitServer
{
	public partial class RTFTmpl
	{
		// Not written yet: each throws until it is.
		public bool CheckIfTemplateExistsByGUID(string guid) => throw new NotSupportedException();
		public DateTime? CheckIfTemplatePublished(string guid) => throw new NotSupportedException();
		public ZRTFTemplateImplData CreateRTFTemplate(int ptCode, long firmCode, int idUser, int ver) => throw new NotSupportedException();
		public string GetBarcodeByCardcode(long cardCode) => throw new NotSupportedException();
		public string GetGroupName(string grpCode) => throw new NotSupportedException();
		public string GetGUIDByCardCode(long cardCode) => throw new NotSupportedException();
		public RTFTmplDS.HBSDOCDataTable GetHBSDOCSpr() => throw new NotSupportedException();
		public RTFTemplate GetLocalRTFTemplate(byte[] data, string guid) => throw new NotSupportedException();
		public RTFTemplate GetPublishedRTFTemplate(string guid, long idUser) => throw new NotSupportedException();
		public RTFTmplDS.RDTEMPLATEDataTable GetRTFTemplate(long firmCode, string charCode, string guid) => throw new NotSupportedException();
		public void InsertDocExpPdf(long cardCode, long idUser) => throw new NotSupportedException();
		public void PublishGlobalTemplate(long idUser, string grpCode, GlobalTemplateOperations operation, GlobalTemplateItem item, Dictionary<string, byte[]> signs, bool force, ref string error) => throw new NotSupportedException();
		public void SaveRTFTemplate(ZRTFTemplateImplData template) => throw new NotSupportedException();
		public byte[] SelectRTFBlob(long cardCode) => throw new NotSupportedException();
		public byte[] SelectRTFBlob(string guid) => throw new NotSupportedException();
		public void UpdateGlobalRTFTemplate(GlobalTemplateItem item, string grpCode) => throw new NotSupportedException();
	}
}
