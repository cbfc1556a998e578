using System;
using ZvitInterface;

namespace ZvitServer
{
	/// <summary>
	/// Files signed outside documents and exchanged by mail: an exchange (SIGNFILE_M, known by the GUID of its
	/// message), its files with their signatures (SIGNFILE_D) and its operations, delivery and receipt (SIGNFILE_OP).
	/// </summary>
	public class SignFile : ISignFile
	{
		private static DMF.Storage.SQLKeeper.SQLKeeper Db => StartupConnect.Db;

		public int AddFile_M(long firmCode, string name, DateTime date, int state)
		{
			int code = (int)Db.NextId("SIGNFILE_M");
			Db.Execute("INSERT INTO SIGNFILE_M (CODE, IDORG, NAME, MDATE, STATE) VALUES (@p0, @p1, @p2, @p3, @p4)", code, firmCode, name, date, state);
			return code;
		}

		public int AddFile_D(int messageId, string fileName, byte[] data, int state)
		{
			int code = (int)Db.NextId("SIGNFILE_D");
			Db.Execute("INSERT INTO SIGNFILE_D (CODE, IDM, FILENAME, DATA, STATE) VALUES (@p0, @p1, @p2, @p3, @p4)", code, messageId, fileName, data, state);
			return code;
		}

		public void AddP7S(int fileId, byte[] sign) => Db.Execute("UPDATE SIGNFILE_D SET P7S = @p1 WHERE CODE = @p0", fileId, sign);

		public void UpdateState(int fileId, int state) => Db.Execute("UPDATE SIGNFILE_D SET STATE = @p1 WHERE CODE = @p0", fileId, state);

		/// <summary>
		/// An operation of the exchange: of the given one (which then takes the message's GUID when it has none yet),
		/// or, with no exchange given (0), of the exchange of the GUID.
		/// </summary>
		public void AddOper(int messageId, string guid, int operType, string notes)
		{
			if (messageId > 0)
				Db.Execute("UPDATE SIGNFILE_M SET GUID = @p1 WHERE CODE = @p0 AND GUID IS NULL", messageId, guid);
			else
				messageId = GetID_M(guid);
			Db.Execute("INSERT INTO SIGNFILE_OP (CODE, IDM, GUID, OPERTYPE, OPERDATE, NOTES) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)",
				(int)Db.NextId("SIGNFILE_OP"), messageId, guid, operType, DateTime.Now, notes);
		}

		public int GetID_M(string guid) => Db.Scalar<int>("SELECT MAX(CODE) FROM SIGNFILE_M WHERE GUID = @p0", guid);

		/// <summary>The latest operation of the kind for the GUID.</summary>
		public int GetOPER_id(string guid, int operType) => Db.Scalar<int>("SELECT MAX(CODE) FROM SIGNFILE_OP WHERE GUID = @p0 AND OPERTYPE = @p1", guid, operType);

		/// <summary>Sets a column of the exchange (KVYTANTS: the text of its receipt).</summary>
		public void UpdateField_M(string guid, string field, string value)
		{
			if (!Db.Columns("SIGNFILE_M").Contains(field) || string.Equals(field, "CODE", StringComparison.OrdinalIgnoreCase))
				throw new ArgumentException("No such field of a signed-file exchange: " + field, nameof(field));
			Db.Execute("UPDATE SIGNFILE_M SET " + field.ToUpperInvariant() + " = @p1 WHERE GUID = @p0", guid, value);
		}

		public void UpdateStatusGUID(string guid, int state) => Db.Execute("UPDATE SIGNFILE_M SET STATE = @p1 WHERE GUID = @p0", guid, state);
	}
}
