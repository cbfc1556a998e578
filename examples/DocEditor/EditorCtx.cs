using DMF.Config;
using DMF.Report.Control;
using ZvitShared.Helpers;
using ZvitShared.Mechanics;

namespace DocEditor
{
	/// <summary>
	/// The context of the organisation and user the document is edited for. The editor hands its zoom bar
	/// to the host through it, and picks a drop-down list's value through the program's reference books.
	/// </summary>
	public class EditorCtx : CtxDetached
	{
		public EditorCtx(long idOrg, long idUser, Callbacks.SetZoomControlDelegate setZoomCtrl)
		{
			_FirmCode = idOrg;
			_IdUser = idUser;
			SetZoomCtrlHandler = setZoomCtrl;
			GetRefBookRecordHandler = DMFEnvironment.GetObject<IReportDictionary>().GetRecord;
		}
	}
}
