// Stand-in for TXTextControl.ServerTextControl: the window-less text control; the code only names its type for licensing.
namespace TXTextControl
{
	public class ServerTextControl : System.ComponentModel.Component
	{
	}
}
