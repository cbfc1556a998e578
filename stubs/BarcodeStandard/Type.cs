// Stand-in for BarcodeStandard.Type: the barcode symbologies the code draws.
namespace BarcodeStandard
{
	public enum Type
	{
		Code128,
		Ean13
	}
}
