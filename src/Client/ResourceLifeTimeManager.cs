using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DMF.Config;
using ZvitInterface;
using ZvitShared.Helpers;

namespace ZvitShared.Client
{
	/// <summary>
	/// Keeps alive the server-side blockings (locks) that this client holds: while a resource is
	/// registered, its lifetime is extended on the blocking service at a fixed interval.
	/// </summary>
	public class ResourceLifeTimeManager
	{
		private static readonly TimeSpan ExtendInterval = TimeSpan.FromMinutes(1);
		private static readonly Lazy<ResourceLifeTimeManager> _Instance = new Lazy<ResourceLifeTimeManager>(() => new ResourceLifeTimeManager());

		private readonly HashSet<Guid> _Resources = new HashSet<Guid>();
		private readonly object _Lock = new object();
		private Timer _Timer;

		private ResourceLifeTimeManager()
		{
		}

		public static ResourceLifeTimeManager ClientLifeTimeResourceInstance => _Instance.Value;

		/// <summary>The context of the client that holds the resources.</summary>
		public static Ctx Ctx { get; set; }

		/// <summary>Whether the program works with a remote (network) server.</summary>
		public static bool IsNetRealization
		{
			get
			{
				var provider = DMFEnvironment.CurrEnvironment?.Provider;
				return provider != null && !provider.OnlyLocal;
			}
		}

		public void AddClientLifeTimeResource(Guid resourceId)
		{
			lock (_Lock)
			{
				_Resources.Add(resourceId);
				if (_Timer == null)
					_Timer = new Timer(_ => ExtendBlockings(), null, ExtendInterval, ExtendInterval);
			}
		}

		public void AddManyClientLifeTimeResources(IEnumerable<Guid> resourceIds)
		{
			if (resourceIds == null)
				return;
			foreach (Guid id in resourceIds)
				AddClientLifeTimeResource(id);
		}

		/// <summary>Releases every resource of this client (the station shuts down).</summary>
		public void ReleaseStationResource()
		{
			List<Guid> ids;
			lock (_Lock)
			{
				ids = _Resources.ToList();
			}
			foreach (Guid id in ids)
				ReleaseResource(id);
		}

		public void ReleaseResource(Guid resourceId)
		{
			bool removed;
			lock (_Lock)
			{
				removed = _Resources.Remove(resourceId);
				if (_Resources.Count == 0 && _Timer != null)
				{
					_Timer.Dispose();
					_Timer = null;
				}
			}
			if (removed)
			{
				try
				{
					ObjHelper.GetBlockedResource.ReleaseResource(resourceId);
				}
				catch (Exception ex)
				{
					Logger.LogException("ResourceLifeTimeManager.ReleaseResource", ex);
				}
			}
		}

		/// <summary>Extends the lifetime of every registered resource now.</summary>
		public void ExtendBlockings()
		{
			List<Guid> ids;
			lock (_Lock)
			{
				ids = _Resources.ToList();
			}
			if (ids.Count == 0)
				return;
			try
			{
				ObjHelper.GetBlockedResource.ExtendResourcesLifetime(ids);
			}
			catch (Exception ex)
			{
				Logger.LogException("ResourceLifeTimeManager.ExtendBlockings", ex);
			}
		}
	}
}
