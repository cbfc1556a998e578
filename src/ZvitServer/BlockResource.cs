using System;
using System.Collections.Generic;
using System.Linq;
using DMF.Storage.SQLKeeper;
using ZvitInterface;

namespace ZvitServer
{
	/// <summary>
	/// Locks of documents (BLOCKRESOURCE) held by this station's user. A lock lives while its holder extends it
	/// (ResourceLifeTimeManager does so every minute); one not extended for <see cref="Lifetime"/> lapses.
	/// </summary>
	public class BlockResource : IBlockResource
	{
		private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(3);

		private static SQLKeeper Db => StartupConnect.Db;

		/// <summary>Locks the documents not locked yet; those held by others come back in <paramref name="blocked"/>.</summary>
		public void CreateResourcesForManyDocs(List<BlockedResource.BlockDocResource> docs, out List<BlockedResource.BlockDocResource> blocked, out List<Guid> createdIds)
		{
			blocked = new List<BlockedResource.BlockDocResource>();
			createdIds = new List<Guid>();
			Db.Execute("DELETE FROM BLOCKRESOURCE WHERE EXPIRES < @p0", DateTime.Now);
			foreach (BlockedResource.BlockDocResource doc in docs)
			{
				Guid id = Guid.NewGuid();
				if (Db.Execute("INSERT INTO BLOCKRESOURCE (ID, CARDCODE, DOCNAME, DOCDATE, PERTYPE, USERLOGIN, COMPUTERNAME, EXPIRES) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7) ON CONFLICT DO NOTHING",
					id, doc.CardCode, doc.DocName, doc.DocDate, doc.PeriodType, Environment.UserName, Environment.MachineName, DateTime.Now + Lifetime) > 0)
					createdIds.Add(id);
				else
					blocked.Add(doc);
			}
		}

		public void ExtendResourcesLifetime(List<Guid> resourceIds)
		{
			Db.Execute("UPDATE BLOCKRESOURCE SET EXPIRES = @p0 WHERE ID = ANY(@p1)", DateTime.Now + Lifetime, resourceIds.ToArray());
		}

		/// <summary>The lock held on the document; empty when it is free.</summary>
		public Guid GetDocResourceID(long cardCode)
		{
			return Db.Scalar<Guid>("SELECT ID FROM BLOCKRESOURCE WHERE CARDCODE = @p0 AND EXPIRES >= @p1", cardCode, DateTime.Now);
		}

		/// <summary>Who holds the lock; null when there is none.</summary>
		public UserInfo GetUserInfo(Guid resourceId)
		{
			var t = Db.Select("SELECT USERLOGIN, COMPUTERNAME FROM BLOCKRESOURCE WHERE ID = @p0", resourceId);
			return t.Rows.Count == 0 ? null : new UserInfo { userLogin = t.Rows[0]["USERLOGIN"] as string, computerName = t.Rows[0]["COMPUTERNAME"] as string };
		}

		public bool IsResourceBlocking(long cardCode) => GetDocResourceID(cardCode) != Guid.Empty;

		public void ReleaseResource(Guid resourceId)
		{
			Db.Execute("DELETE FROM BLOCKRESOURCE WHERE ID = @p0", resourceId);
		}

		public void SetTask(Guid blockUserId, RunningTask task)
		{
			Db.Execute("INSERT INTO BLOCKUSER (BLOCKUSERID, TASK, TASKDATE) VALUES (@p0, @p1, @p2) ON CONFLICT (BLOCKUSERID) DO UPDATE SET TASK = @p1, TASKDATE = @p2", blockUserId, task, DateTime.Now);
		}
	}
}
