namespace ZvitInterface
{
	using System.Collections.Generic;

	/// <summary>
	/// Import of invoices from portable (DBF) files.
	/// </summary>
	public interface IPortableNaklImport
	{
		IEnumerable<ZDocImpItem> ImportDBF(ImportTaskDescription task);
	}
}
