/*
 * Dialog asking for one passphrase. Show runs it modally; only the OK handler stores the entry
 * text in Password, so after a cancel Password keeps its previous value, null at first.
 */
using System;
using Glade;
using Gtk;
using Mono.Unix;
using Mono.Unix.Native;

namespace OpenVPN.Admin
{
	public class PassForm
	{
		[Widget]
		private Dialog passForm;
		[Widget]
		private Image imageLogo;
		[Widget]
		private Entry entryPassword;
		private string password;

		public PassForm()
		{
			InitializeComponent();
		}

		void InitializeComponent()
		{
			Glade.XML gxml = new Glade.XML(null, "openvpn-admin.glade", "passForm", null);
			gxml.Autoconnect(this);

			passForm.Icon = Gdk.Pixbuf.LoadFromResource("certificate.png");
			imageLogo.Pixbuf = Gdk.Pixbuf.LoadFromResource("certificate.png");
		}

		public ResponseType Show()
		{
			return (ResponseType)passForm.Run();
		}

		public void on_ok_clicked(object o,EventArgs args)
		{
			password = entryPassword.Text;
			passForm.Hide();
		}

		public void on_cancel_clicked(object o,EventArgs args)
		{
			passForm.Hide();
		}

		public string Password
		{
			get { return password; }
		}

	}
}
