/*
 * Displays a connection's log in a text view, with a title and an icon telling whether that
 * connection's Configuration reports it active.
 */
using System;
using Gtk;
using Gdk;
using Glade;
using Mono.Unix;

namespace OpenVPN.Admin
{
      public class LogForm : BaseDialog
      {
            [Widget] Gtk.TextView textview;
            [Widget] Gtk.Label titulo;
            [Widget] Gtk.Image imageConnection;

            public LogForm(string entry)
            {
                  this.InitializeComponent("logForm");
                  Window.Icon = new Pixbuf(null, "openvpn-admin.png");
                  // A log that cannot be read is ignored, leaving the text view as loaded, and the
                  // status title and icon are still set.
                  try {
                        textview.Buffer.Text = Configuration.LogContents(entry);
                  }
                  catch {
                        ;
                  }

                  Configuration cfg = new Configuration(entry);
                  titulo.Text = "Connection " + (cfg.Active ? "" : "not ") + "initialized.";
                  imageConnection.Pixbuf = new Pixbuf(null, cfg.Active ? "gtk-connected.png" : "gtk-disconnected.png");
            }
      }
}
