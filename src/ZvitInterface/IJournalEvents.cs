/*
 * Declares writes to the event journal. CurrentEvent takes just the event, message and user, with
 * the organisation code defaulting to 0 and the card code to null. SaveUserEvent carries the full
 * context, including object, file, EDRPOU and dept.
 */
namespace ZvitInterface
{
	using ZvitData;

	/// <summary>
	/// The journal of user and system events.
	/// </summary>
	public interface IJournalEvents
	{
		bool CheckIsEmbeddedDBConnection();
		void CurrentEvent(LogEnum eventType, string message, long idUser, string userLogin, long firmCode = 0, long? cardCode = null);
		AutoHandlerResourceParams GetAutoHandlerParams(long firmCode);
		JournalEventsDS.LogsDataTable GetLogInfo();
		void SaveUserEvent(long firmCode, long idUser, LogEnum eventType, string objectName, string message, string fileName, long? cardCode, string edrpou, string dept, string userLogin);
	}
}
