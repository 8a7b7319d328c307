/*
 * Modal dialog asking for the current passphrase and a new one typed twice. The OK handler copies
 * both into Password and NewPassword and ends the dialog with Ok only when the two new entries
 * match; otherwise it shows an error and the dialog keeps running. ShowModal hides the dialog
 * after any response.
 */
using System;
using Glade;
using Gtk;
using Mono.Unix;
using Mono.Unix.Native;

namespace OpenVPN.Admin
{
	public class ChangeForm
	{
		[Widget]
		Dialog changeForm;
		[Widget]
		Image imageLogo;
		[Widget]
		Entry entryPassword;
		[Widget]
		Entry entryNewPassword;
		[Widget]
		Entry entryNewPasswordAgain;
		string password;
		string newpassword;

		public ChangeForm()
		{
			InitializeComponent();
		}

		void InitializeComponent()
		{
			Glade.XML gxml = new Glade.XML(null, "openvpn-admin.glade", "changeForm", null);
			gxml.Autoconnect(this);

			changeForm.Icon = Gdk.Pixbuf.LoadFromResource("certificate.png");
			imageLogo.Pixbuf = Gdk.Pixbuf.LoadFromResource("certificate.png");
		}
		
		public ResponseType ShowModal()
		{
			ResponseType r = (ResponseType)changeForm.Run();
			changeForm.Hide();
			return r;
		}

		public void ErrorBox(string message)
		{
			MessageDialog md = new MessageDialog(changeForm, DialogFlags.DestroyWithParent, MessageType.Error, ButtonsType.Ok, message);
			md.Run();
			md.Destroy();
		}
		
		public void on_ok_clicked(object o,EventArgs args)
		{
			try
			{
				if (entryNewPassword.Text != entryNewPasswordAgain.Text)
				{
					throw new Exception(Catalog.GetString("New Passphrase and New Passphrase (Again) need to be the same."));
				}
				password = entryPassword.Text;
				newpassword = entryNewPassword.Text;
				// Respond makes the pending Run in ShowModal return Ok.
				changeForm.Respond(ResponseType.Ok);
			}
			catch (Exception ex)
			{
				ErrorBox(ex.Message);
			}
		}

		public string Password
		{
			get { return password; }
		}
		
		public string NewPassword
		{
			get { return newpassword; }
		}
	}
}
