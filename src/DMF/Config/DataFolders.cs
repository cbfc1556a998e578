using System;
using System.IO;

namespace DMF.Config
{
	/// <summary>
	/// The program's data folder: the "app_data" environment setting of the interfaces configuration,
	/// else a folder under the user's application data.
	/// </summary>
	public static class DataFolders
	{
		public static string AppData
		{
			get
			{
				object configured;
				if (DMFEnvironment.CurrEnvironment.TryGetValue("app_data", out configured) && configured != null && configured.ToString() != "")
					return configured.ToString();
				return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Zvit");
			}
		}
	}
}
