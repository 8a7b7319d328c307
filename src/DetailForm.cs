/*
 * Shows and edits one OpenVPN connection's settings in a Glade dialog. RefreshEntries reads a
 * Configuration, looked up by the nickname entry, into the widgets, splitting combined option
 * values such as "remote", "ifconfig" and the proxies into separate fields. SaveEntries loads the
 * configuration under the name the dialog was opened with, writes the widgets back, rejoining
 * those split values, and saves. The name field carries that name between saves so a renamed
 * connection is found again. When the configuration is locked, the constructor makes the dialog
 * read-only with only a Close button, and change handlers keep the single remote port and the
 * lport/rport pair from both holding values.
 */
using System;
using Gtk;
using Gdk;
using Glade;
using Mono.Unix;


namespace OpenVPN.Admin
{
      public class DetailForm : BaseDialog
      {
            [Widget] Gtk.Dialog detailForm;

            [Widget] Gtk.Image imageLogo;

            /// <summary>
            /// Six containers that are disabled together when the configuration is locked.
            /// </summary>
            [Widget] Gtk.Container area1;
            [Widget] Gtk.Container area2;
            [Widget] Gtk.Container area3;
            [Widget] Gtk.Container area4;
            [Widget] Gtk.Container area5;
            [Widget] Gtk.Container area6;

            /// <summary>
            /// On a locked configuration Cancel and OK are hidden and Close is shown instead.
            /// </summary>
            [Widget] Gtk.Button buttonCancel;
            [Widget] Gtk.Button buttonOk;
            [Widget] Gtk.Button buttonClose;

            [Widget] Gtk.Entry entryNickname;
            [Widget] Gtk.Entry entryDescription;
            [Widget] Gtk.Entry entryProtocol;
            [Widget] Gtk.SpinButton spinVerbosity;
            [Widget] Gtk.Entry entryDevice;
            [Widget] Gtk.Entry entryDeviceNode;
            [Widget] Gtk.Entry entryRemoteAddress;
            [Widget] Gtk.Entry entryRemotePort;
            [Widget] Gtk.Entry entryLPort;
            [Widget] Gtk.Entry entryRPort;
            [Widget] Gtk.Entry entryUser;
            [Widget] Gtk.Entry entryGroup;
            [Widget] Gtk.Entry entryLocalEnd;
            [Widget] Gtk.Entry entryRemoteEnd;
            [Widget] Gtk.Entry entryPing;
            [Widget] Gtk.Entry entryPingRestart;
            [Widget] Gtk.CheckButton checkPull;
            [Widget] Gtk.CheckButton checkNoBind;
            [Widget] Gtk.CheckButton checkPersistKey;
            [Widget] Gtk.CheckButton checkPersistTun;
            [Widget] Gtk.CheckButton checkMuteReplay;
            [Widget] Gtk.CheckButton checkLZOCompression;
            [Widget] Gtk.CheckButton checkPersistLocal;
            [Widget] Gtk.CheckButton checkPersistRemote;
            [Widget] Gtk.CheckButton checkShowNetUp;

            [Widget] Gtk.CheckButton checkTlsClient;
            [Widget] Gtk.Entry entrySecret;
            [Widget] Gtk.Entry entryCA;
            [Widget] Gtk.Entry entryCert;
            [Widget] Gtk.Entry entryKey;
            [Widget] Gtk.Entry entryTlsAuth;
            [Widget] Gtk.Button buttonSecret;
            [Widget] Gtk.Button buttonCA;
            [Widget] Gtk.Button buttonCert;
            [Widget] Gtk.Button buttonKey;
            [Widget] Gtk.Button buttonTlsAuth;

            [Widget] Gtk.CheckButton checkHttpProxyRetry;
            [Widget] Gtk.CheckButton checkSocksProxyRetry;
            [Widget] Gtk.Entry entryHttpAddress;
            [Widget] Gtk.Entry entryHttpPort;
            [Widget] Gtk.Entry entrySocksAddress;
            [Widget] Gtk.Entry entrySocksPort;
            [Widget] Gtk.Entry entryRouteGateway;
            [Widget] Gtk.Entry entryDHCP;
            [Widget] Gtk.Entry entryRoute;
            [Widget] Gtk.Entry entryRedirectGateway;
            [Widget] Gtk.Entry entryRouteDelay;
            [Widget] Gtk.Entry entryShaper;
            [Widget] Gtk.Entry entryInactive;

            [Widget] Gtk.Entry entryTunMtu;
            [Widget] Gtk.Entry entryTunMtuExtra;
            [Widget] Gtk.Entry entryPingExit;
            [Widget] Gtk.Entry entryMute;
            [Widget] Gtk.Entry entryAuthAlgo;
            [Widget] Gtk.Entry entryCipherAlgo;
            [Widget] Gtk.Entry entryCertType;
            [Widget] Gtk.Entry entryTlsRemote;
            [Widget] Gtk.Entry entryChroot;

            /// <summary>
            /// Configuration name the dialog loads from and saves to; set by the entry constructor
            /// and updated after each save, so it can differ from the nickname entry while the user
            /// is renaming.
            /// </summary>
            private string name;

            /// <summary>
            /// Only builds the widgets; name stays null and no values are loaded.
            /// </summary>
            public DetailForm() : base()
            {
                  this.InitializeComponent("detailForm");
            }

            public DetailForm(string entry) : base()
            {
                  // The widgets must be built before the nickname entry is set and the values are
                  // loaded below.
                  this.InitializeComponent("detailForm");

                  name = entry;
                  // RefreshEntries reads the configuration name from this entry, so it is set
                  // before the refresh.
                  entryNickname.Text = entry;

                  // A locked configuration can be viewed but not changed: every editable area plus
                  // the nickname and description are disabled.
                  if (Configuration.IsLocked(entry)) {
                        buttonCancel.Visible = false;
                        buttonOk.Visible = false;
                        buttonClose.Visible = true;

                        area1.Sensitive = false;
                        area2.Sensitive = false;
                        area3.Sensitive = false;
                        area4.Sensitive = false;
                        area5.Sensitive = false;
                        area6.Sensitive = false;

                        entryNickname.Sensitive = false;
                        entryDescription.Sensitive = false;
                  }

                  RefreshEntries();
            }

            /// <summary>
            /// Extends the base setup with the window icon, a logo scaled to 48 by 48 pixels from
            /// the same image resource, and one shared handler for all five file browse buttons.
            /// </summary>
            protected override void InitializeComponent(string formname)
            {
                  base.InitializeComponent(formname);

                  Window.Icon = new Pixbuf(null, "openvpn-admin.png");
                  imageLogo.Pixbuf = new Pixbuf(null, "openvpn-admin.png").ScaleSimple(48, 48, InterpType.Hyper);

                  buttonSecret.Clicked += this.on_openfile_clicked;
                  buttonCA.Clicked += this.on_openfile_clicked;
                  buttonCert.Clicked += this.on_openfile_clicked;
                  buttonKey.Clicked += this.on_openfile_clicked;
                  buttonTlsAuth.Clicked += this.on_openfile_clicked;
            }

            public void RefreshEntries()
            {
                  // Splitting on a single space into at most two parts keeps everything after the
                  // first space together, e.g. "a b c" gives "a" and "b c".
                  char[] sep = { ' ' };
                  string[] str;

                  // Read by the nickname entry's current text, not by name.
                  Configuration cfg = new Configuration(entryNickname.Text);

                  entryDescription.Text = cfg.Description;
                  // A stored "tcp-client" is shown as "tcp"; SaveEntries maps "tcp" back, and
                  // other protocols pass through unchanged.
                  entryProtocol.Text = cfg["proto"] == "tcp-client" ? "tcp" : cfg["proto"];
                  // Double.Parse throws if the stored verbosity is not a number, and the exception
                  // leaves RefreshEntries and the constructor.
                  spinVerbosity.Value = Double.Parse(cfg["verb"]);
                  entryDevice.Text = cfg["dev"];
                  entryDeviceNode.Text = cfg["dev-node"];

                  // A value such as "h 1194" gives address "h" and port "1194".
                  str = cfg["remote"].Split(sep, 2);
                  entryRemoteAddress.Text = str.Length > 0 ? str[0].Trim() : "";
                  // Without a port inside "remote", the separate "port" option is shown, but only
                  // when it is longer than one character.
                  if (str.Length > 1)
                        entryRemotePort.Text = str[1].Trim();
                  else
                        entryRemotePort.Text = cfg["port"].Length > 1 ? cfg["port"] : "";

                  // The lport/rport pair is loaded only when no single remote port was found, the
                  // same rule the change handlers keep.
                  if (entryRemotePort.Text == "") {
                        entryLPort.Text = cfg["lport"];
                        entryRPort.Text = cfg["rport"];
                  }
                  entryUser.Text = cfg["user"];
                  entryGroup.Text = cfg["group"];
                  entryPing.Text = cfg["ping"];
                  entryPingRestart.Text = cfg["ping-restart"];

                  // The first token fills the local endpoint and the second the remote one; with a
                  // single token the remote field is cleared.
                  str = cfg["ifconfig"].Split(sep, 2);
                  entryLocalEnd.Text = str.Length > 0 ? str[0].Trim() : "";
                  entryRemoteEnd.Text = str.Length > 1 ? str[1].Trim() : "";

                  checkPull.Active = cfg.GetBool("pull");
                  checkNoBind.Active = cfg.GetBool("nobind");
                  checkPersistKey.Active = cfg.GetBool("persist-key");
                  checkPersistTun.Active = cfg.GetBool("persist-tun");
                  checkMuteReplay.Active = cfg.GetBool("mute-replay-warnings");
                  checkLZOCompression.Active = cfg.GetBool("comp-lzo");
                  checkPersistLocal.Active = cfg.GetBool("persist-local-ip");
                  checkPersistRemote.Active = cfg.GetBool("persist-remote-ip");
                  checkShowNetUp.Active = cfg.GetBool("show-net-up");

                  checkTlsClient.Active = cfg.GetBool("tls-client");
                  entrySecret.Text = cfg["secret"];
                  entryCA.Text = cfg["ca"];
                  entryCert.Text = cfg["cert"];
                  entryKey.Text = cfg["key"];

                  // Only the key file is shown; any direction after it is dropped here, and
                  // SaveEntries always writes direction 1.
                  str = cfg["tls-auth"].Split(sep, 2);
                  entryTlsAuth.Text = str.Length > 0 ? str[0].Trim() : "";

                  checkHttpProxyRetry.Active = cfg.GetBool("http-proxy-retry");
                  checkSocksProxyRetry.Active = cfg.GetBool("socks-proxy-retry");

                  // Proxy values are split into address and port the same way as "remote".
                  str = cfg["http-proxy"].Split(sep, 2);
                  entryHttpAddress.Text = str.Length > 0 ? str[0].Trim() : "";
                  entryHttpPort.Text = str.Length > 1 ? str[1].Trim() : "";

                  str = cfg["socks-proxy"].Split(sep, 2);
                  entrySocksAddress.Text = str.Length > 0 ? str[0].Trim() : "";
                  entrySocksPort.Text = str.Length > 1 ? str[1].Trim() : "";

                  entryRouteGateway.Text = cfg["route-gateway"];
                  entryDHCP.Text = cfg["dhcp-option"];
                  entryRoute.Text = cfg["route"];
                  entryRedirectGateway.Text = cfg["redirect-gateway"];
                  entryRouteDelay.Text = cfg["route-delay"];
                  entryShaper.Text = cfg["shaper"];
                  entryInactive.Text = cfg["inactive"];
                  entryTunMtu.Text = cfg["tun-mtu"];
                  entryTunMtuExtra.Text = cfg["tun-mtu-extra"];
                  entryPingExit.Text = cfg["ping-exit"];
                  entryMute.Text = cfg["mute"];
                  entryAuthAlgo.Text = cfg["auth"];
                  entryCipherAlgo.Text = cfg["cipher"];
                  entryCertType.Text = cfg["ns-cert-type"];
                  entryTlsRemote.Text = cfg["tls-remote"];
                  entryChroot.Text = cfg["chroot"];
            }

            public void SaveEntries()
            {
                  // Loaded by the name the dialog was opened with, so setting cfg.Name below
                  // renames it to what the nickname entry now holds.
                  Configuration cfg = new Configuration(name);

                  cfg.Name = entryNickname.Text;
                  cfg.Description = entryDescription.Text;
                  // With pull on, the endpoint fields are emptied first so no fixed addresses go
                  // into "ifconfig", which is then stored as a single space.
                  if (checkPull.Active) {
                        entryLocalEnd.Text = "";
                        entryRemoteEnd.Text = "";
                  }

                  cfg["proto"] = entryProtocol.Text == "tcp" ? "tcp-client" : entryProtocol.Text;
                  // The spin button's text is stored, not its numeric Value.
                  cfg["verb"] = spinVerbosity.Text;
                  cfg["dev"] = entryDevice.Text;
                  cfg["dev-node"] = entryDeviceNode.Text;
                  cfg["remote"] = entryRemoteAddress.Text;
                  cfg["user"] = entryUser.Text;
                  cfg["group"] = entryGroup.Text;
                  // Rejoined with a space; with both fields empty the stored value is a single
                  // space.
                  cfg["ifconfig"] = entryLocalEnd.Text + " " + entryRemoteEnd.Text;
                  cfg["ping"] = entryPing.Text;
                  cfg["ping-restart"] = entryPingRestart.Text;
                  // The single port and the lport/rport pair are all written; the change handlers
                  // clear one side whenever the other is edited.
                  cfg["port"] = entryRemotePort.Text;
                  cfg["lport"] = entryLPort.Text;
                  cfg["rport"] = entryRPort.Text;

                  cfg.SetBool("pull", checkPull.Active);
                  cfg.SetBool("nobind", checkNoBind.Active);
                  cfg.SetBool("persist-key", checkPersistKey.Active);
                  cfg.SetBool("persist-tun", checkPersistTun.Active);
                  cfg.SetBool("mute-replay-warnings", checkMuteReplay.Active);
                  cfg.SetBool("comp-lzo", checkLZOCompression.Active);
                  cfg.SetBool("persist-local-ip", checkPersistLocal.Active);
                  cfg.SetBool("persist-remote-ip", checkPersistRemote.Active);
                  cfg.SetBool("show-net-up", checkShowNetUp.Active);

                  cfg.SetBool("tls-client", checkTlsClient.Active);
                  cfg["secret"] = entrySecret.Text;
                  cfg["ca"] = entryCA.Text;
                  cfg["cert"] = entryCert.Text;
                  cfg["key"] = entryKey.Text;
                  // A non-empty key file gets direction 1 appended; an empty field stores an empty
                  // value.
                  cfg["tls-auth"] = entryTlsAuth.Text != "" ? entryTlsAuth.Text + " 1" : "";

                  cfg.SetBool("http-proxy-retry", checkHttpProxyRetry.Active);
                  cfg.SetBool("socks-proxy-retry", checkSocksProxyRetry.Active);
                  // Address and port are rejoined with a space, giving a single space when both
                  // are empty.
                  cfg["http-proxy"] = entryHttpAddress.Text + " " + entryHttpPort.Text;
                  cfg["socks-proxy"] = entrySocksAddress.Text + " " + entrySocksPort.Text;
                  cfg["route-gateway"] = entryRouteGateway.Text;
                  cfg["dhcp-option"] = entryDHCP.Text;
                  cfg["route"] = entryRoute.Text;
                  cfg["redirect-gateway"] = entryRedirectGateway.Text;
                  cfg["route-delay"] = entryRouteDelay.Text;
                  cfg["shaper"] = entryShaper.Text;
                  cfg["inactive"] = entryInactive.Text;
                  cfg["tun-mtu"] = entryTunMtu.Text;
                  cfg["tun-mtu-extra"] = entryTunMtuExtra.Text;
                  cfg["ping-exit"] = entryPingExit.Text;
                  cfg["mute"] = entryMute.Text;
                  cfg["auth"] = entryAuthAlgo.Text;
                  cfg["cipher"] = entryCipherAlgo.Text;
                  cfg["ns-cert-type"] = entryCertType.Text;
                  cfg["tls-remote"] = entryTlsRemote.Text;
                  cfg["chroot"] = entryChroot.Text;

                  cfg.Save();
                  // Following the saved name lets a later save after a rename load the renamed
                  // configuration.
                  name = cfg.Name;
            }

            public void on_checkPull_clicked(object o, EventArgs args)
            {
                  // The fixed endpoints are editable only while pull is off.
                  entryLocalEnd.Sensitive = !checkPull.Active;
                  entryRemoteEnd.Sensitive = !checkPull.Active;
            }

            public void on_ok_clicked(object o, EventArgs args)
            {
                  // The dialog hides only after a successful save; on any exception the message is
                  // shown and the dialog stays open with the user's input intact.
                  try {
                        SaveEntries();
                        detailForm.Hide();
                  }
                  catch(Exception e) {
                        ErrorBox(e.Message);
                  }
            }

            public void on_cancel_clicked(object o, EventArgs args)
            {
                  // Hides without saving anything.
                  detailForm.Hide();
            }

            protected void on_entryRemotePort_changed(object o, EventArgs args)
            {
                  // Entering a single remote port clears the local/remote port pair, so only one
                  // port style is kept.
                  if (entryRemotePort.Text != "") {
                        entryLPort.Text = "";
                        entryRPort.Text = "";
                  }
            }

            protected void on_entryLPort_changed(object o, EventArgs args)
            {
                  // Typing into either field of the pair clears the single remote port.
                  if (entryLPort.Text != "" || entryRPort.Text != "")
                        entryRemotePort.Text = "";
            }

            /// <summary>
            /// Same rule as for the local port field.
            /// </summary>
            protected void on_entryRPort_changed(object o, EventArgs args)
            {
                  if (entryLPort.Text != "" || entryRPort.Text != "")
                        entryRemotePort.Text = "";
            }
      }
}
