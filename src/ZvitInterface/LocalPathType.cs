namespace ZvitInterface
{
	/// <summary>
	/// Kinds of folders configured on the automatic-processing server (LocalPaths of its configuration).
	/// </summary>
	public enum LocalPathType
	{
		Import,
		ExportPath,
		SchetExportPath,
		DesAutoExportGnau,
		DesAutoExportUsr,
		ServerImpDocDir,
		ServerImpCompleteDir,
		ServerImpErrorDir,
		TXTFilesExportDir,
		TXTFilesExportSendDir
	}
}
