/*
 * Runs the window as a modal dialog, repeating on Apply, and returns the first non-Apply response.
 */
using Glade;
using Gtk;
using Gdk;
using Mono.Unix;
using Mono.Unix.Native;

namespace OpenVPN.Admin
{
	public class BaseDialog : BaseForm
	{
		public BaseDialog()
		{
		}

		public virtual ResponseType ShowModal()
		{
			ResponseType r;
			do
			{
				r = (ResponseType)((Dialog)Window).Run();
			}
			while (r == ResponseType.Apply);
			return r;
		}
	}
}
