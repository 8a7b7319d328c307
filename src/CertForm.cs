/*
 * Dialog that gathers the subject fields of a new certificate request, enables Create only while
 * the required fields hold text, and on Create hands them to Certificate.Make. On success the
 * notebook moves to its result page showing the key and request file names and the request text,
 * and Create is hidden; any failure, from the checks here or from openssl, appears in an error box
 * and the form stays on the input page.
 */
using System;
using System.IO;
using Glade;
using Gtk;
using Mono.Unix;
using Mono.Unix.Native;

namespace OpenVPN.Admin
{
	public class CertForm : BaseDialog
	{
		[Widget]
		private Image imageLogo;
		[Widget]
		private Button buttonCreate;
		[Widget]
		private Notebook notebookArea;
		[Widget]
		private Entry entryName;
		[Widget]
		private Entry entryKeySize;
		[Widget]
		private Entry entryEMail;
		[Widget]
		private Entry entryCountry;
		[Widget]
		private Entry entryState;
		[Widget]
		private Entry entryCity;
		[Widget]
		private Entry entryOrganization;
		[Widget]
		private Entry entryUnit;
		[Widget]
		private Entry entryPassPhrase;
		[Widget]
		private Entry entryPassAgain;
		[Widget]
		private Entry entryFolder;
		[Widget]
		private Label labelKey;
		[Widget]
		private Label labelReq;
		[Widget]
		private TextView textRequest;

		
		public CertForm() : base()
		{
			InitializeComponent("certForm");
			
			Window.Icon = Gdk.Pixbuf.LoadFromResource("certificate.png");
			imageLogo.Pixbuf = Gdk.Pixbuf.LoadFromResource("certificate.png");
			
			// Tabs are hidden, so pages change only in code: page 0 takes the input, page 1 shows
			// the result.
			notebookArea.CurrentPage = 0;
			notebookArea.ShowTabs = false;
			
			entryName.Changed += this.on_entry_changed;
			entryKeySize.Changed += this.on_entry_changed;
			entryEMail.Changed += this.on_entry_changed;
			entryCountry.Changed += this.on_entry_changed;
			entryState.Changed += this.on_entry_changed;
			entryCity.Changed += this.on_entry_changed;
			entryOrganization.Changed += this.on_entry_changed;
			entryUnit.Changed += this.on_entry_changed;
			entryPassPhrase.Changed += this.on_entry_changed;
			entryPassAgain.Changed += this.on_entry_changed;
			entryFolder.Changed += this.on_entry_changed;
		}

		void on_entry_changed(object o,EventArgs args)
		{
			// Key size, organization, unit and both passphrase fields may stay empty; text of only
			// spaces counts as empty.
			buttonCreate.Sensitive = (
				entryName.Text.Trim().Length > 0 &&
				entryEMail.Text.Trim().Length > 0 &&
				entryCountry.Text.Trim().Length > 0 &&
				entryState.Text.Trim().Length > 0 &&
				entryCity.Text.Trim().Length > 0 &&
				entryFolder.Text.Trim().Length > 0 );
		}

		public void on_create_clicked(object o,EventArgs args)
		{
			try
			{
				if (entryPassPhrase.Text != entryPassAgain.Text)
				{
					throw new Exception(Catalog.GetString("Passphrase and Passphrase (Again) need to be the same."));
				}
				// Only a lower bound is checked: "D" fails, "DEU" passes.
				if (entryCountry.Text.Length < 2)
				{
					throw new Exception(Catalog.GetString("Country need to have 2 chars."));
				}
				// Example: " my host " becomes "my_host", so Make writes my_host.key and
				// my_host.csr into the chosen folder.
				string fileprefix = entryName.Text.Trim().Replace(" ","_");
				
				Certificate cert = new Certificate();
				cert.Name = entryName.Text;
				cert.KeySize = entryKeySize.Text;
				cert.EMail = entryEMail.Text;
				cert.Country = entryCountry.Text;
				cert.State = entryState.Text;
				cert.City = entryCity.Text;
				cert.Organization = entryOrganization.Text;
				cert.Unit = entryUnit.Text;
				cert.Passphrase = entryPassPhrase.Text;
				cert.Path = entryFolder.Text;
				cert.FilePrefix = fileprefix;
				cert.Make();
				
				labelKey.Text = Path.GetFileName(cert.KeyFile);
				labelReq.Text = Path.GetFileName(cert.RequestFile);
				// RequestFile is the full path that Make just wrote: folder, prefix and .csr.
				textRequest.Buffer.Text = File.OpenText(cert.RequestFile).ReadToEnd();

				notebookArea.CurrentPage = 1;
				buttonCreate.Hide();
			}
			catch (Exception ex)
			{
				ErrorBox(ex.Message);
			}
		}
		
	}
}
