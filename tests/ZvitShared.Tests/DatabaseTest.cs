using System;
using System.IO;
using System.Linq;
using DMF.Config;
using DMF.Storage.SQLKeeper;
using ZvitShared.Helpers;

namespace ZvitShared.Tests
{
	/// <summary>
	/// A test on the configured database, with a temporary data folder (Dir) removed afterwards.
	/// </summary>
	public abstract class DatabaseTest : IDisposable
	{
		protected readonly string Dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
		protected readonly SQLKeeper Db;

		protected DatabaseTest()
		{
			Directory.CreateDirectory(Dir);
			CurrentConfig.LoadConfig(AppConfig.IFacesConfigFile);
			DMFEnvironment.CurrEnvironment["app_data"] = Dir;
			IStartupConnect connect = DMFEnvironment.GetObject<IStartupConnect>();
			connect.Connect(connect.Connections.First());
			Db = new SQLKeeper(SQLKeeper.ConfiguredConnection);
		}

		public virtual void Dispose()
		{
			Directory.Delete(Dir, true);
		}

		/// <summary>An organisation (a random EDRPOU unless given) and its user, as the desktop program registers them.</summary>
		protected Ctx AddOrg(string name, string edrpou = null)
		{
			long org = Db.NextId("ORG"), user = Db.NextId("USERS");
			Db.Execute("INSERT INTO ORG (CODE, EDRPOU, NAME, JUR) VALUES (@p0, @p1, @p2, 1)", org, edrpou ?? new Random().Next(10000000, 99999999).ToString(), name);
			Db.Execute("INSERT INTO USERS (CODE, NAME) VALUES (@p0, 'operator')", (int)user);
			return CtxDetached.GetInstance(org, user, false, false, false, true, false, false, null);
		}
	}
}
