/*
 * Drives the dialogs by reading their private widgets through TestBase.Field, setting their values
 * and pressing their buttons. Answer closes any message box a step opens and returns its text. The
 * tests check how DetailForm loads and saves options and shows a locked entry read-only. They also
 * check CertForm's validation and its openssl key and request, the key list, the log view, and the
 * two passphrase dialogs.
 */
using System;
using System.IO;
using Gtk;
using Xunit;

namespace OpenVPN.Admin.Tests
{
      public class FormTests : TestBase
      {
            /// <summary>
            /// Answer returns null only if no message box opened, so this asserts that the click
            /// passed every check in the form.
            /// </summary>
            static void Click(Button button)
            {
                  Assert.Null(Answer(delegate { button.Click(); }));
            }

            // The dialog's button with that label, in its action area or in a box of its own.
            static Button Action(Container box, string label)
            {
                  foreach (Widget child in box.Children) {
                        // Nested containers are searched depth-first, and the first button in
                        // child order with that label wins.
                        Button button = child is Button ? (Button) child : child is Container ? Action((Container) child, label) : null;
                        if (button != null && button.Label == label)
                              return button;
                  }
                  return null;
            }

            [Fact]
            public void DetailFormShowsAndSavesConnection()
            {
                  // "remote" holds a host and a port, and "tls-auth" holds a file and a direction.
                  // The form shows these words in separate fields or shows only the first word.
                  File.WriteAllText(Folder + "oa-test-a.conf",
                                    "# description: Office link\ndev tun\nverb 4\nremote vpn.example.org 1194\nremote backup.example.org 1194\n" +
                                    "redirect-gateway def1\nroute-delay 5\npersist-key\ntls-auth ta.key 1\n");

                  DetailForm form = new DetailForm("oa-test-a");
                  Assert.Equal("Office link", Field<Entry>(form, "entryDescription").Text);
                  Assert.Equal(4, Field<SpinButton>(form, "spinVerbosity").ValueAsInt);
                  Assert.Equal("vpn.example.org", Field<Entry>(form, "entryRemoteAddress").Text);
                  Assert.Equal("1194", Field<Entry>(form, "entryRemotePort").Text);
                  Assert.Equal("def1", Field<Entry>(form, "entryRedirectGateway").Text);
                  Assert.Equal("5", Field<Entry>(form, "entryRouteDelay").Text);
                  Assert.Equal("ta.key", Field<Entry>(form, "entryTlsAuth").Text);
                  Assert.True(Field<CheckButton>(form, "checkPersistKey").Active);
                  // An unlocked entry is editable: OK is shown and Close is hidden.
                  Assert.True(Field<Button>(form, "buttonOk").Visible);
                  Assert.False(Field<Button>(form, "buttonClose").Visible);

                  Field<Entry>(form, "entryRedirectGateway").Text = "local def1";
                  Field<Entry>(form, "entryRouteDelay").Text = "2";
                  Field<CheckButton>(form, "checkNoBind").Active = true;
                  Click(Field<Button>(form, "buttonOk"));
                  form.Destroy();

                  Configuration cfg = new Configuration("oa-test-a");
                  Assert.Equal("Office link", cfg.Description);
                  // Only three fields were edited, yet every other option survives the save. The
                  // first remote is now stored as a host plus a separate "port" option, while the
                  // backup remote line is kept verbatim. The tls-auth direction "1" that the form
                  // never showed is also still there.
                  Assert.Equal("local def1", cfg["redirect-gateway"]);
                  Assert.Equal("2", cfg["route-delay"]);
                  Assert.Equal("vpn.example.org", cfg["remote"]);
                  Assert.Equal("1194", cfg["port"]);
                  Assert.Contains("remote backup.example.org 1194", File.ReadAllLines(Folder + "oa-test-a.conf"));
                  Assert.Equal("ta.key 1", cfg["tls-auth"]);
                  Assert.Equal("4", cfg["verb"]);
                  Assert.True(cfg.GetBool("nobind"));
            }

            [Fact]
            public void LockedConnectionIsShownReadOnly()
            {
                  File.WriteAllText(Folder + "oa-test-a.conf", "dev tun\nverb 3\n");
                  // An empty .lock file is enough to switch the form to read-only.
                  File.WriteAllText(Folder + "oa-test-a.lock", "");

                  DetailForm form = new DetailForm("oa-test-a");
                  Assert.False(Field<Button>(form, "buttonOk").Visible);
                  Assert.True(Field<Button>(form, "buttonClose").Visible);
                  Assert.False(Field<Container>(form, "area1").Sensitive);
                  Assert.False(Field<Entry>(form, "entryNickname").Sensitive);
                  form.Destroy();
            }

            [Fact]
            public void CertFormMakesRequest()
            {
                  // The folder does not exist beforehand. The finally block removes it only if the
                  // form created it.
                  string dir = Path.Combine(Path.GetTempPath(), "oa-test-cert");
                  CertForm form = new CertForm();
                  try {
                        Field<Entry>(form, "entryName").Text = "OA Test";
                        Field<Entry>(form, "entryEMail").Text = "admin@example.org";
                        Field<Entry>(form, "entryCountry").Text = "BR";
                        Field<Entry>(form, "entryState").Text = "SP";
                        // Create stays disabled until city and folder are also filled in.
                        Assert.False(Field<Button>(form, "buttonCreate").Sensitive);
                        Field<Entry>(form, "entryCity").Text = "Campinas";
                        Field<Entry>(form, "entryFolder").Text = dir;
                        Assert.True(Field<Button>(form, "buttonCreate").Sensitive);

                        Field<Entry>(form, "entryPassPhrase").Text = "secret";
                        Field<Entry>(form, "entryPassAgain").Text = "other";
                        // Mismatched passphrases produce this message and leave the notebook on
                        // its first page.
                        Assert.Equal("Passphrase and Passphrase (Again) need to be the same.",
                                     Answer(delegate { form.on_create_clicked(null, EventArgs.Empty); }));
                        Assert.Equal(0, Field<Notebook>(form, "notebookArea").CurrentPage);

                        Field<Entry>(form, "entryPassAgain").Text = "secret";
                        Field<Entry>(form, "entryKeySize").Text = "abc";
                        // A non-numeric key size makes openssl fail. Its error text is shown, and
                        // the form stays on page 0.
                        Assert.Contains("Cannot open parameter file abc", Answer(delegate { form.on_create_clicked(null, EventArgs.Empty); }));
                        Assert.Equal(0, Field<Notebook>(form, "notebookArea").CurrentPage);

                        Field<Entry>(form, "entryKeySize").Text = "1024";
                        Click(Field<Button>(form, "buttonCreate"));
                        Assert.Equal(1, Field<Notebook>(form, "notebookArea").CurrentPage);
                        // File names come from the name with spaces replaced by underscores: "OA
                        // Test" becomes "OA_Test.key" and "OA_Test.csr".
                        Assert.Equal("OA_Test.key", Field<Label>(form, "labelKey").Text);
                        Assert.Equal("OA_Test.csr", Field<Label>(form, "labelReq").Text);
                        Assert.Contains("ENCRYPTED", File.ReadAllText(dir + "/OA_Test.key"));
                        Run("openssl", "rsa -check -noout -passin pass:secret -in " + dir + "/OA_Test.key");
                        // The request subject carries the form fields in the order CN,
                        // emailAddress, C, ST, L.
                        Assert.Contains("CN = OA Test, emailAddress = admin@example.org, C = BR, ST = SP, L = Campinas",
                                        Run("openssl", "req -noout -subject -in " + dir + "/OA_Test.csr"));
                        Assert.StartsWith("-----BEGIN CERTIFICATE REQUEST-----", Field<TextView>(form, "textRequest").Buffer.Text);
                  }
                  finally {
                        form.Destroy();
                        if (Directory.Exists(dir))
                              Directory.Delete(dir, true);
                  }
            }

            [Fact]
            public void KeysFormListsKeys()
            {
                  // An empty .key file is enough for the key to be listed.
                  File.WriteAllText(Folder + "oa-test-k.key", "");

                  KeysForm form = new KeysForm();
                  TreeIter iter;
                  Assert.True(Find(Field<TreeView>(form, "listView").Model, "oa-test-k", out iter));
                  Assert.True(Field<Button>(form, "buttonDelete").Sensitive);
                  // The dialog widget held in the form's "keysForm" field is destroyed, not the
                  // form object itself.
                  Field<Dialog>(form, "keysForm").Destroy();
            }

            [Fact]
            public void LogFormShowsLog()
            {
                  File.WriteAllText(Folder + "oa-test-a.conf", "dev null\n");
                  Directory.CreateDirectory("/var/log/openvpn");
                  // LogForm reads /var/log/openvpn/<name>.log. Since the connection is not
                  // running, its title reports that.
                  File.WriteAllText("/var/log/openvpn/oa-test-a.log", "Initialization Sequence Completed\n");

                  LogForm form = new LogForm("oa-test-a");
                  Assert.Equal("Initialization Sequence Completed\n", Field<TextView>(form, "textview").Buffer.Text);
                  Assert.Equal("Connection not initialized.", Field<Label>(form, "titulo").Text);
                  form.Destroy();
            }

            [Fact]
            public void PassPhraseFormsAnswerOkWithWhatIsTyped()
            {
                  ChangeForm change = new ChangeForm();
                  Dialog dialog = Field<Dialog>(change, "changeForm");
                  ResponseType response = ResponseType.None;
                  dialog.Response += delegate(object o, ResponseArgs args) { response = args.ResponseId; };
                  Field<Entry>(change, "entryPassword").Text = "old";
                  Field<Entry>(change, "entryNewPassword").Text = "new";
                  Field<Entry>(change, "entryNewPasswordAgain").Text = "other";
                  // "gtk-ok" is the stock label of the OK button. With mismatched new passphrases
                  // a message box opens and no response is emitted.
                  Assert.Equal("New Passphrase and New Passphrase (Again) need to be the same.",
                               Answer(delegate { Action(dialog, "gtk-ok").Click(); }));
                  Assert.Equal(ResponseType.None, response);

                  Field<Entry>(change, "entryNewPasswordAgain").Text = "new";
                  // Once the entries match, the dialog responds Ok, and the properties return what
                  // was typed.
                  Click(Action(dialog, "gtk-ok"));
                  Assert.Equal(ResponseType.Ok, response);
                  Assert.Equal("old", change.Password);
                  Assert.Equal("new", change.NewPassword);
                  dialog.Destroy();

                  PassForm pass = new PassForm();
                  dialog = Field<Dialog>(pass, "passForm");
                  response = ResponseType.None;
                  dialog.Response += delegate(object o, ResponseArgs args) { response = args.ResponseId; };
                  Field<Entry>(pass, "entryPassword").Text = "secret";
                  Click(Action(dialog, "gtk-ok"));
                  Assert.Equal(ResponseType.Ok, response);
                  Assert.Equal("secret", pass.Password);
                  dialog.Destroy();
            }
      }
}
