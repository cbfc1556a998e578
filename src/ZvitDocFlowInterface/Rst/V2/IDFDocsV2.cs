namespace ZvitDocFlowInterface.Rst.V2
{
	using System.Data;

	/// <summary>
	/// Searches over the documents of the document flow.
	/// </summary>
	public interface IDFDocsV2
	{
		(LightweightSerializableDS<DataSet>, DFDocSeekRstParams) GetDocRst(DFDocSeekRstParams param);
		void SetDocHBTag(int idTag, long[] cardCodes, string userLogin);
	}
}
