using DMF.Document.MetaInfo;

namespace DMF.Document.Setter
{
	/// <summary>
	/// Changes the property list of a document class.
	/// </summary>
	public static class SetterClassInfo
	{
		public static void AddPropertyInfo(ClassInfo classInfo, PropertyInfo info)
		{
			if (classInfo.GetPropertyByName(info.Name) == null)
			{
				classInfo.Add(info);
			}
		}

		public static void RemovePropertyInfo(ClassInfo classInfo, PropertyInfo info)
		{
			classInfo.Remove(info);
		}
	}
}
