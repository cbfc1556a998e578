using System;
using System.Data;
using System.IO;
using System.Runtime.Serialization;

namespace ZvitDocFlowInterface.Rst.V2
{
	/// <summary>
	/// Carries a DataSet across remoting as its XML (schema and data) instead of the DataSet's own
	/// heavy binary form.
	/// </summary>
	[Serializable]
	public class LightweightSerializableDS<T> : ISerializable where T : DataSet, new()
	{
		public LightweightSerializableDS(T ds)
		{
			DS = ds ?? new T();
		}

		protected LightweightSerializableDS(SerializationInfo info, StreamingContext context)
		{
			DS = new T();
			using (var reader = new StringReader(info.GetString("xml")))
				DS.ReadXml(reader, XmlReadMode.ReadSchema);
		}

		public T DS { get; }

		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			using (var writer = new StringWriter())
			{
				DS.WriteXml(writer, XmlWriteMode.WriteSchema);
				info.AddValue("xml", writer.ToString());
			}
		}
	}
}
