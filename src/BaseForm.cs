/*
 * Base for windows built from openvpn-admin.glade: InitializeComponent loads the named widget
 * tree, binds the derived object's widget fields and handlers, and keeps the top-level window, so
 * it has to run before Window, Show, ErrorBox or the choosers are used. The shared click handlers
 * find the entry paired with a button by its name and fill it from a file chooser.
 */
using System;
using Glade;
using Gtk;
using Mono.Unix;
using Mono.Unix.Native;

namespace OpenVPN.Admin
{
	public class BaseForm
	{
		private Window window;
		private Glade.XML gxml;

		public BaseForm()
		{
		}

		public void Destroy()
		{
			if (window != null)
				window.Destroy();
		}

		/// <summary>
		/// Autoconnect fills the [Widget] fields of the derived class and hooks the handler methods
		/// named in the Glade file, so derived constructors call this before using any widget.
		/// </summary>
		protected virtual void InitializeComponent(string formname)
		{
			gxml = new Glade.XML(null, "openvpn-admin.glade", formname, null);
			gxml.Autoconnect(this);
			window = (Window)gxml.GetWidget(formname);
		}

		public Window Window
		{
			get { return window; }
		}

		public virtual void Show()
		{
			window.ShowAll();
		}

		public void ErrorBox(string message)
		{
			MessageDialog md = new MessageDialog(window, DialogFlags.DestroyWithParent, MessageType.Error, ButtonsType.Ok, message);
			md.Run();
			md.Destroy();
		}

		public string SelectFolderDialog()
		{
			FileChooserDialog fc =
				new FileChooserDialog(Catalog.GetString("Select Folder"),
				                      window,
				                      FileChooserAction.SelectFolder,
				                      Gtk.Stock.Cancel,ResponseType.Cancel,
				                      Gtk.Stock.Open, ResponseType.Ok);
			// Yields the folder as a URI rather than a plain path, or null on any response other
			// than Ok.
			string folder = (fc.Run() == (int)ResponseType.Ok) ? fc.Uri : null;
			fc.Hide();
			return folder;
		}
		

		public void on_close_clicked(object o,EventArgs args)
		{
			Window.Hide();
		}

		public void on_selectfolder_clicked(object o,EventArgs args)
		{
			if ((o is Widget) == false)
				return;
			string name = ((Widget)o).Name;
			// Example: buttonFolder pairs with entryFolder; a name without "button" finds the
			// button itself, which is no Entry, so nothing happens.
			Widget entry = gxml.GetWidget(name.Replace("button","entry"));
			if (entry != null && entry is Entry) {
				FileChooserDialog fc =
					new FileChooserDialog("Select Folder",
					                      window,
					                      FileChooserAction.SelectFolder,
					                      Gtk.Stock.Cancel,ResponseType.Cancel,
					                      Gtk.Stock.Open, ResponseType.Ok);
				if (fc.Run() == (int)ResponseType.Ok)
					((Entry)entry).Text = fc.Filename;
				fc.Hide();
			}
		}

		

		public void on_openfile_clicked(object o,EventArgs args)
		{
			if ((o is Widget) == false)
				return;
			string name = ((Widget)o).Name;
			Widget entry = gxml.GetWidget(name.Replace("button","entry"));
			if (entry != null && entry is Entry) {
				FileChooserDialog fc =
					new FileChooserDialog("Select Folder",
					                      window,
					                      FileChooserAction.Open,
					                      Gtk.Stock.Cancel,ResponseType.Cancel,
					                      Gtk.Stock.Open, ResponseType.Ok);
				if (fc.Run() == (int)ResponseType.Ok)
					((Entry)entry).Text = fc.Filename;
				fc.Hide();
			}
		}
	}
}
