// Stand-in for the data type codes of the native crypto library wrapper (see UniCryptWrapper.cs).
namespace ZvitInterface.UniCrypt
{
	public enum UniCryptTypeData : uint
	{
		eCAdES_X_1 = 1000
	}
}
