using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace ZvitInterface
{
	/// <summary>
	/// Configuration of the automatic processing of all organisations, with the user who started it.
	/// </summary>
	[Serializable]
	public class AutoProcStartParamsList : List<AutoProcStartParams>
	{
		public AutoProcStartParamsList()
		{
		}

		public AutoProcStartParamsList(IEnumerable<AutoProcStartParams> items) : base(items)
		{
		}

		public OperationInitiator Starter { get; set; }

		/// <summary>
		/// MD5 (hex) of the configuration in a fixed order: organisations by code, common parameters and
		/// item settings by name. Equal configurations give equal sums whatever order they were built in;
		/// Starter does not count.
		/// </summary>
		public string GetMD5HashSum()
		{
			StringBuilder sb = new StringBuilder();
			foreach (AutoProcStartParams prm in this.OrderBy(p => p.IdOrg))
			{
				sb.Append("org=").Append(prm.IdOrg).Append(";user=").Append(prm.IdUser).Append('\n');
				if (prm.CommonParams != null)
				{
					foreach (PropertyInfo pi in typeof(AutoProcCommonParams).GetProperties().OrderBy(p => p.Name, StringComparer.Ordinal))
						sb.Append(pi.Name).Append('=').Append(ToText(pi.GetValue(prm.CommonParams, null))).Append('\n');
				}
				if (prm.ItemParams != null)
				{
					foreach (KeyValuePair<LogEnum, Dictionary<string, object>> item in prm.ItemParams.OrderBy(i => i.Key))
					{
						sb.Append('[').Append(item.Key).Append("]\n");
						if (item.Value == null)
							continue;
						foreach (KeyValuePair<string, object> prop in item.Value.OrderBy(p => p.Key, StringComparer.Ordinal))
							sb.Append(prop.Key).Append('=').Append(ToText(prop.Value)).Append('\n');
					}
				}
			}

			using (MD5 md5 = MD5.Create())
			{
				return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()))).Replace("-", string.Empty);
			}
		}

		private static string ToText(object value)
		{
			if (value is IEnumerable list && !(value is string))
				return string.Join(",", list.Cast<object>().Select(ToText));
			return Convert.ToString(value, CultureInfo.InvariantCulture);
		}
	}
}
