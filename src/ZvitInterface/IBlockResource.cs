/*
 * Declares locks on documents, each named by a Guid resource id. The batch call creates locks for
 * many documents and returns two out lists: the documents it reports as blocked and the ids it
 * created. Later calls extend or release locks by those ids.
 */
namespace ZvitInterface
{
	using System;
	using System.Collections.Generic;

	/// <summary>
	/// Locks of documents and other resources held by users.
	/// </summary>
	public interface IBlockResource
	{
		void CreateResourcesForManyDocs(List<BlockedResource.BlockDocResource> docs, out List<BlockedResource.BlockDocResource> blocked, out List<Guid> createdIds);
		void ExtendResourcesLifetime(List<Guid> resourceIds);
		Guid GetDocResourceID(long cardCode);
		UserInfo GetUserInfo(Guid resourceId);
		bool IsResourceBlocking(long cardCode);
		void ReleaseResource(Guid resourceId);
		void SetTask(Guid blockUserId, RunningTask task);
	}
}
