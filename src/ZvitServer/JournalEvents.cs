using System;
using System.Collections.Generic;
using ZvitData;
using ZvitInterface;

namespace ZvitServer
{
	/// <summary>
	/// The journal of the program's events (EVENTS) and the list of its kinds (LogEnum).
	/// </summary>
	public class JournalEvents : IJournalEvents
	{
		private static DMF.Storage.SQLKeeper.SQLKeeper Db => StartupConnect.Db;

		/// <summary>The database is a server, never one embedded in the program.</summary>
		public bool CheckIsEmbeddedDBConnection() => false;

		public void CurrentEvent(LogEnum eventType, string message, long idUser, string userLogin, long firmCode = 0, long? cardCode = null)
		{
			SaveUserEvent(firmCode, idUser, eventType, null, message, null, cardCode, null, null, userLogin);
		}

		public void SaveUserEvent(long firmCode, long idUser, LogEnum eventType, string objectName, string message, string fileName, long? cardCode, string edrpou, string dept, string userLogin)
		{
			Db.Execute("INSERT INTO EVENTS (EVENTDATE, IDORG, IDUSER, EVENTTYPE, OBJECTNAME, MESSAGE, FILENAME, CARDCODE, EDRPOU, DEPT, USERLOGIN) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10)",
				DateTime.Now, firmCode, idUser, (int)eventType, objectName, message, fileName, cardCode, edrpou, dept, userLogin);
		}

		/// <summary>
		/// The user whose automatic handler (another program's) holds the organisation's resources: the
		/// organisation's setting AutoHandlerUser; null when none holds them.
		/// </summary>
		public AutoHandlerResourceParams GetAutoHandlerParams(long firmCode)
		{
			string user = StartupConnect.Db.Scalar<string>("SELECT VAL FROM SETTINGS WHERE IDORG = @p0 AND NAME = 'AutoHandlerUser'", firmCode);
			return string.IsNullOrEmpty(user) ? null : new AutoHandlerResourceParams { IdUser = long.Parse(user) };
		}

		/// <summary>The kinds of events: CODE the LogEnum name, NAME its display text.</summary>
		public JournalEventsDS.LogsDataTable GetLogInfo()
		{
			var table = new JournalEventsDS.LogsDataTable();
			foreach (KeyValuePair<Enum, string> kind in EnumLocalization.ToDictonary(typeof(LogEnum)))
				table.Rows.Add(kind.Key.ToString(), kind.Value);
			return table;
		}
	}
}
