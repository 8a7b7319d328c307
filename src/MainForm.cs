/*
 * Builds the main window, which lists connection configurations in a three-column list, and
 * provides a Connection menu and a toolbar whose actions work on the selected row. The selected
 * connection's name is kept in `selected`. It is updated whenever the selection changes and is
 * read by the action handlers and by a repeating timer that shows that entry's status text. Every
 * action goes through one wrapper in AddAction: it turns an exception into an error box and then
 * reloads the list. Because of that wrapper, deletes, connects and disconnects show up in the list
 * right away.
 */
using System;
using System.IO;
using Gtk;
using Gdk;
using Mono.Unix;

namespace OpenVPN.Admin
{
      public class MainForm : BaseMainWindow
      {
            Gtk.TreeView listView;
            Gtk.ListStore listStore;
            Gtk.StatusIcon statusIcon;
            Gtk.Menu menu;
            /// <summary>
            /// Name from column 0 of the selected row, or null when no row is selected. Properties,
            /// Delete, Connect, Disconnect and Log do nothing while it is null.
            /// </summary>
            string selected;

            public static void Main(string[] args)
            {
                  // Gtk must be initialised before the constructor creates any widget. Run blocks
                  // until on_quit_clicked calls Application.Quit.
                  Application.Init();
                  new MainForm().ShowAll();
                  Application.Run();
            }

            public MainForm()
            {
                  Title = Catalog.GetString("OpenVPN Admin");
                  Icon = new Pixbuf(null, "openvpn-admin.png");
                  SetDefaultSize(820, 400);

                  MenuItem item = new MenuItem(Catalog.GetString("_Connection"));
                  menu = new Menu();
                  item.Submenu = menu;
                  MainMenu.Append(item);

                  // Call order sets the order of the menu items and toolbar buttons. The third
                  // argument is both the action's name and its accelerator key.
                  AddAction(Catalog.GetString("_New Connection"), Stock.New, "n", on_new_clicked);
                  AddAction(Catalog.GetString("_Properties"), Stock.Properties, "p", on_properties_clicked);
                  AddAction(Catalog.GetString("_Delete"), Stock.Delete, "d", on_delete_clicked);
                  AddAction(Catalog.GetString("C_onnect"), Stock.Connect, "o", on_connect_clicked);
                  AddAction(Catalog.GetString("D_isconnect"), Stock.Disconnect, "i", on_disconnect_clicked);
                  AddAction(Catalog.GetString("_Log"), Stock.Info, "l", on_log_clicked);
                  AddAction(Catalog.GetString("_Keys"), Stock.DialogAuthentication, "k", on_keys_clicked);
                  AddAction(Catalog.GetString("Certificate _Request"), Stock.Edit, "r", on_certificate_clicked);
                  AddAction(Catalog.GetString("_Quit"), Stock.Quit, "q", on_quit_clicked);

                  // Columns are name, description and status. Column 0 is the one the selection
                  // handler and RefreshEntries compare names against.
                  listStore = new Gtk.ListStore(typeof (string), typeof (string), typeof (string));
                  listView = new Gtk.TreeView(listStore);
                  listView.AppendColumn(Catalog.GetString("Connection"), new CellRendererText(), "text", 0);
                  listView.AppendColumn(Catalog.GetString("Description"), new CellRendererText(), "text", 1);
                  listView.AppendColumn(Catalog.GetString("Status"), new CellRendererText(), "text", 2);
                  listView.Selection.Changed += new EventHandler(on_listView_selection_change);
                  ScrolledWindow scroll = new ScrolledWindow();
                  scroll.Add(listView);
                  Appview.PackStart(scroll, true, true, 0);

                  statusIcon = new StatusIcon(new Pixbuf(null, "openvpn-admin.png"));
                  statusIcon.Tooltip = Title;
                  // Clicking the tray icon brings the window to the front.
                  statusIcon.Activate += delegate { Present(); };

                  StatusText = "";
                  // Fills the list before the timer's first tick, which comes 3000 ms later.
                  // on_timer returns true, so the timeout keeps repeating.
                  RefreshEntries();
                  GLib.Timeout.Add(3000, new GLib.TimeoutHandler(on_timer));
            }

            /// <summary>
            /// Wraps the handler so that an exception only shows its message in an error box.
            /// RefreshEntries runs afterwards whether or not the handler threw. The same Action
            /// creates both the menu item and the toolbar item, and position -1 appends the toolbar
            /// item at the end.
            /// </summary>
            void AddAction(string label, string stock, string key, EventHandler handler)
            {
                  Gtk.Action action = new Gtk.Action(key, label, null, stock);
                  action.Activated += delegate(object o, EventArgs args) {
                        try {
                              handler(o, args);
                        }
                        catch (Exception e) {
                              ErrorBox(e.Message);
                        }
                        RefreshEntries();
                  };
                  ConnectAccelerator(action, key);
                  menu.Append(action.CreateMenuItem());
                  Toolbar.Insert((ToolItem) action.CreateToolItem(), -1);
            }

            public ResponseType MessageBox(MessageType type, ButtonsType buttons, string message)
            {
                  // Run blocks in a nested main loop until the user answers. The dialog is then
                  // destroyed and the response returned, for example ResponseType.Yes for the
                  // delete question.
                  MessageDialog md = new MessageDialog(this, DialogFlags.DestroyWithParent, type, buttons, message);

                  ResponseType ret = (ResponseType) md.Run();
                  md.Destroy();

                  return ret;
            }

            public void ErrorBox(string message)
            {
                  MessageBox(MessageType.Error, ButtonsType.Ok, message);
            }

            public void RefreshEntries()
            {
                  // Clearing the store can empty the selection, and the change handler then sets
                  // `selected` to null, so the name is saved first. If that entry no longer exists
                  // (after a delete), nothing is reselected and `selected` stays null.
                  string entry = selected;

                  listStore.Clear();
                  foreach (string name in Configuration.Entries) {
                        // Each entry is reread from its file on every refresh, so the Description
                        // and "active" columns show the current saved state.
                        Configuration cfg = new Configuration(name);
                        TreeIter iter = listStore.AppendValues(name, cfg.Description, cfg["active"]);
                        if (name == entry)
                              listView.Selection.SelectIter(iter);
                  }
            }

            bool on_timer()
            {
                  // Also called directly on every selection change, so the status line updates
                  // right away instead of up to three seconds later.
                  StatusText = selected == null ? "" : Configuration.GetStatusFromEntry(selected);
                  return true;
            }

            protected void on_listView_selection_change(object o, EventArgs args)
            {
                  TreeIter iter;
                  TreeModel model;
                  // GetSelected returns false when no row is selected, which gives null.
                  selected = listView.Selection.GetSelected(out model, out iter) ? (string) model.GetValue(iter, 0) : null;
                  on_timer();
            }

            static void ShowModal(BaseDialog form)
            {
                  // Blocks until the dialog closes, then destroys it.
                  form.ShowModal();
                  form.Destroy();
            }

            public void on_new_clicked(object o, EventArgs args)
            {
                  ShowModal(new DetailForm());
            }

            public void on_properties_clicked(object o, EventArgs args)
            {
                  if (selected != null)
                        ShowModal(new DetailForm(selected));
            }

            public void on_delete_clicked(object o, EventArgs args)
            {
                  // Short-circuit evaluation means no question is asked when nothing is selected.
                  // The entry is deleted only on an explicit Yes.
                  if (selected != null &&
                      MessageBox(MessageType.Question, ButtonsType.YesNo,
                                 Catalog.GetString("Are you sure you want to delete this connection?")) == ResponseType.Yes)
                        Configuration.Delete(selected);
            }

            public void on_connect_clicked(object o, EventArgs args)
            {
                  // Activate returns false when the connection fails to start. on_activate_input
                  // is handed to it as the callback for supplying input.
                  if (selected != null && !Configuration.Activate(selected, on_activate_input))
                        ErrorBox(Catalog.GetString("The connection could not be started; see its log."));
            }

            /// <summary>
            /// Writes the typed password as one line to the given writer only when the dialog
            /// answers Ok. Otherwise nothing is written.
            /// </summary>
            void on_activate_input(StreamWriter input)
            {
                  PassForm pform = new PassForm();

                  if (pform.Show() == ResponseType.Ok)
                        input.WriteLine(pform.Password);
            }

            public void on_disconnect_clicked(object o, EventArgs args)
            {
                  if (selected != null)
                        Configuration.Deactivate(selected);
            }

            public void on_log_clicked(object o, EventArgs args)
            {
                  if (selected != null)
                        ShowModal(new LogForm(selected));
            }

            public void on_keys_clicked(object o, EventArgs args)
            {
                  new KeysForm().ShowModal();
            }

            public void on_certificate_clicked(object o, EventArgs args)
            {
                  ShowModal(new CertForm());
            }

            public void on_quit_clicked(object o, EventArgs args)
            {
                  // Ends Application.Run, so Main returns.
                  Application.Quit();
            }
      }
}
