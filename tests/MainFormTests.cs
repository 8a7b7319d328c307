/*
 * Exercises the main window through its Connection menu and its list store. One test actually
 * starts and stops a connection and waits for traffic counters in the status text. The other
 * checks that a connection that fails to start is reported and left inactive.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Gtk;
using Xunit;

namespace OpenVPN.Admin.Tests
{
      public class MainFormTests : TestBase
      {
            static string Choose(MainForm form, string label)
            {
                  // The first main menu item is the Connection menu built by the constructor.
                  // Label.Text omits the mnemonic underscore, so "C_onnect" matches "Connect".
                  foreach (MenuItem item in ((Menu) ((MenuItem) form.MainMenu.Children[0]).Submenu).Children)
                        if (((Label) item.Child).Text == label)
                              return Answer(delegate { item.Activate(); });
                  // Thrown when no item has that label.
                  throw new ArgumentException(label);
            }

            static string Row(MainForm form, string entry, int column)
            {
                  ListStore store = Field<ListStore>(form, "listStore");
                  TreeIter iter;
                  if (!Find(store, entry, out iter))
                        return null;
                  // Selecting the row also sets the form's selected entry, so a later menu action
                  // works on it.
                  Field<TreeView>(form, "listView").Selection.SelectIter(iter);
                  return (string) store.GetValue(iter, column);
            }

            [Fact]
            public void MainWindowListsConnectsAndDisconnects()
            {
                  // Saved through Configuration with dev null and a local address and port, so it
                  // can start without a real peer.
                  Configuration cfg = new Configuration("oa-test-vpn");
                  cfg.Description = "Test link";
                  cfg["dev"] = "null";
                  cfg["local"] = "127.0.0.1";
                  cfg["lport"] = "21194";
                  cfg["verb"] = "3";
                  cfg.Save();

                  MainForm form = new MainForm();
                  Assert.Equal("OpenVPN Admin", form.Title);
                  Assert.Equal("Test link", Row(form, "oa-test-vpn", 1));
                  Assert.Equal("Inactive", Row(form, "oa-test-vpn", 2));
                  // Selecting the row in Row ran the status update at once, so no timer tick is
                  // needed here.
                  Assert.Equal("Inactive", form.StatusText);

                  Assert.Null(Choose(form, "Connect"));
                  // The action wrapper reloaded the list after connecting, so the row already
                  // shows the new status.
                  Assert.Equal("Active", Row(form, "oa-test-vpn", 2));
                  Regex traffic = new Regex(@"^TUN/TAP \(\d+,\d+\) TCP/UDP \(\d+,\d+\)$");
                  // Each Pump sleeps 100 ms, so this waits up to about 10 seconds for the
                  // three-second timer to report counters.
                  for (int i = 0; i < 100 && !traffic.IsMatch(form.StatusText); i++)
                        Pump();
                  Assert.Matches(traffic, form.StatusText);

                  Assert.Null(Choose(form, "Disconnect"));
                  Assert.Equal("Inactive", Row(form, "oa-test-vpn", 2));
                  // The reload after Disconnect reselects the row, which refreshes the status text
                  // as well.
                  Assert.Equal("Inactive", form.StatusText);
                  form.Destroy();
            }

            [Fact]
            public void ConnectionThatCannotStartIsReported()
            {
                  // The unknown option stops the connection from starting.
                  File.WriteAllText(Folder + "oa-test-bad.conf", "dev null\nno-such-option\n");

                  MainForm form = new MainForm();
                  Assert.Equal("Inactive", Row(form, "oa-test-bad", 2));
                  Assert.Equal("The connection could not be started; see its log.", Choose(form, "Connect"));
                  Assert.Equal("Inactive", Row(form, "oa-test-bad", 2));
                  form.Destroy();
            }
      }
}
