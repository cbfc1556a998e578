/*
 * Two field actions on a document: Fill (0) and Clear (1).
 */
namespace ZvitShared.Mechanics
{
	public enum FieldDocAction
	{
		Fill,
		Clear
	}
}
