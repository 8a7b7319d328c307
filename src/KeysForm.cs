/*
 * Shows a Glade-built dialog that lists the entries of Configuration.Keys and lets the user add,
 * delete, change the passphrase of, or clear a key. The selection handler copies the chosen row's
 * text into selectedKey. The delete, passphrase and clear handlers pass that key to Configuration
 * and show any exception message in an error dialog. The list is rebuilt from Configuration after
 * an add or a delete.
 */
using System;
using Gtk;
using Gdk;
using Glade;
using Mono.Unix;

namespace OpenVPN.Admin
{
      public class KeysForm
      {
            [Widget] Gtk.Dialog keysForm;
            [Widget] Gtk.Image imageLogo;
            [Widget] Gtk.Button buttonDelete;
            [Widget] Gtk.Button buttonPassphrase;
            [Widget] Gtk.Button buttonClear;
            [Widget] Gtk.TreeView listView;

            private Gtk.ListStore listStore;
            /// <summary>
            /// Set only by the selection handler, so it stays null until a row has been selected.
            /// </summary>
            private string selectedKey;

            public KeysForm()
            {
                  // Must run before RefreshEntries, which uses the listStore and listView created
                  // here.
                  InitializeComponent();
                  RefreshEntries();
            }

            private void InitializeComponent()
            {
                  Glade.XML gxml = new Glade.XML(null, "openvpn-admin.glade", "keysForm", null);
                  gxml.Autoconnect(this);

                  keysForm.Icon = new Pixbuf(null, "openvpn-admin.png");
                  imageLogo.Pixbuf = new Pixbuf(null, "certificate.png");

                  listStore = new Gtk.ListStore(typeof (string));
                  listView.AppendColumn("Keys", new CellRendererText(), "text", 0);
                  listView.Model = listStore;
                  listView.EnableSearch = true;
                  listView.Selection.Changed += new EventHandler(on_listView_selection_change);
            }

            public ResponseType QuestionBox(string message)
            {
                  MessageDialog md = new MessageDialog(keysForm, DialogFlags.DestroyWithParent, MessageType.Question, ButtonsType.YesNo, message);

                  // Run blocks until the user answers, and the cast lets callers compare the
                  // result with ResponseType.Yes.
                  ResponseType ret = (ResponseType) md.Run();
                  md.Destroy();

                  return ret;
            }

            public void MsgBox(string message)
            {
                  MessageDialog md = new MessageDialog(keysForm, DialogFlags.DestroyWithParent, MessageType.Info, ButtonsType.Ok, message);

                  md.Run();
                  md.Destroy();
            }

            public void ErrorBox(string message)
            {
                  MessageDialog md = new MessageDialog(keysForm, DialogFlags.DestroyWithParent, MessageType.Error, ButtonsType.Ok, message);

                  md.Run();
                  md.Destroy();
            }

            public ResponseType ShowModal()
            {
                  // Closing hides the dialog instead of destroying it, so the same form can be
                  // shown again.
                  return (ResponseType) keysForm.Run();
            }

            public void RefreshEntries()
            {
                  listStore.Clear();
                  foreach (string key in Configuration.Keys)
                        listStore.AppendValues(key);
                  // Selecting row "0" raises the selection change, so the first key becomes
                  // selectedKey; an empty list has no row to select.
                  listView.Selection.SelectPath(new TreePath("0"));
            }

            protected void on_close_clicked(object o, EventArgs args)
            {
                  keysForm.Hide();
            }

            protected void on_add_clicked(object o, EventArgs args)
            {
                  FileChooserDialog chooser = new FileChooserDialog(Catalog.GetString("Select Key File"),
                                                                    keysForm, Gtk.FileChooserAction.Open);

                  chooser.AddButton(Stock.Cancel, ResponseType.Cancel);
                  chooser.AddButton(Stock.Open, ResponseType.Ok);

                  // The key is added only on Open, but the chooser is hidden whichever button was
                  // pressed.
                  if (chooser.Run() == (int) ResponseType.Ok) {
                        Configuration.AddKey(chooser.Filename);
                        RefreshEntries();
                  }
                  chooser.Hide();
            }

            protected void on_delete_clicked(object o, EventArgs args)
            {
                  // If DeleteKey throws, RefreshEntries is skipped and the list keeps its current
                  // rows.
                  if (QuestionBox(Catalog.GetString("Are you sure you want to delete this key?")) == ResponseType.Yes) {
                        try {
                              Configuration.DeleteKey(selectedKey);
                              RefreshEntries();
                        }
                        catch (Exception e) {
                              ErrorBox(e.Message);
                        }
                  }
            }

            protected void on_passphrase_clicked(object o, EventArgs args)
            {
                  ChangeForm CForm = new ChangeForm();

                  if (CForm.ShowModal() == ResponseType.Ok) {
                        try {
                              // ChangeForm supplies both the current and the new password; the
                              // list is not refreshed afterwards.
                              Configuration.ChangeKey(selectedKey, CForm.Password, CForm.NewPassword);
                        }
                        catch (Exception e) {
                              ErrorBox(e.Message);
                        }
                  }

            }

            protected void on_clear_clicked(object o, EventArgs args)
            {
                  PassForm pform = new PassForm();

                  if (pform.Show() == ResponseType.Ok) {
                        try {
                              Configuration.ClearKey(selectedKey, pform.Password);
                        }
                        catch (Exception e) {
                              ErrorBox(e.Message);
                        }
                  }
            }

            protected void on_listView_selection_change(object o, EventArgs args)
            {
                  try {
                        TreeIter iter;
                        TreeModel model;
                        listView.Selection.GetSelected(out model, out iter);
                        // Reads column 0 of the selected row through the tree view's model.
                        selectedKey = (string) listView.Model.GetValue(iter, 0);
                        // Nothing in this class turns these buttons off again.
                        buttonDelete.Sensitive = true;
                        buttonPassphrase.Sensitive = true;
                        buttonClear.Sensitive = true;
                  }
                  catch {
                        // Any exception is ignored, leaving selectedKey and the button states as
                        // they were.
                        ;
                  }
            }
      }
}
