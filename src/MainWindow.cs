/*
 * Provides a base top-level window whose only child is an Appview box holding the menu bar, an
 * optional toolbar and, once status text is first set, a status bar at the bottom. Closing the
 * window hides it rather than destroying it, so it can be shown again. The status bar, toolbar and
 * accelerator group are each created the first time they are needed. ConnectAccelerator binds a
 * Gtk.Action to Ctrl plus a named key through an accelerator map path.
 */
using System;
using Gtk;
using Gdk;

namespace OpenVPN.Admin
{
      public class BaseMainWindow : Gtk.Window
      {
            Appview appview;
            Statusbar statusbar;
            string statustext;
            AccelGroup accel_group;

            /// <summary>
            /// Starts with an empty title, centred, with the Appview box as its child.
            /// </summary>
            public BaseMainWindow() : base("")
            {
                  WindowPosition = WindowPosition.Center;
                  DeleteEvent += new DeleteEventHandler(on_window_delete);
                  appview = new Appview("");
                  Add(appview);
            }

            public void on_window_delete(object o, DeleteEventArgs args)
            {
                  Hide();
                  // Setting RetVal to true marks the delete event handled, which stops GTK from
                  // destroying the window after it is hidden.
                  args.RetVal = true;
            }

            public Appview Appview {
                  get {
                        return (appview);
                  }
                  set {
                        appview = value;
                  }
            }

            public string StatusText {
                  get {
                        return (statustext);
                  }
                  set {
                        // Created on the first set and packed at the end of the box, so it sits
                        // below everything packed at the start.
                        if (statusbar == null) {
                              statusbar = new Statusbar();
                              Appview.PackEnd(statusbar, false, true, 0);
                        }
                        statustext = value;
                        // Popping before pushing keeps one message on context 0 instead of
                        // stacking them.
                        statusbar.Pop(0);
                        statusbar.Push(0, statustext);
                  }
            }

            public MenuShell MainMenu {
                  get {
                        return Appview.Menu;
                  }
            }

            public Toolbar Toolbar {
                  get {
                        // Reading the property creates and packs an empty toolbar if none has been
                        // set.
                        if (Appview.Toolbar == null)
                              Appview.Toolbar = new Toolbar();
                        return Appview.Toolbar;
                  }
                  set {
                        Appview.Toolbar = value;
                  }
            }

            protected void ConnectAccelerator(Gtk.Action action, string key)
            {
                  // One group is created and added to the window the first time, then reused for
                  // every later action.
                  if (accel_group == null) {
                        accel_group = new AccelGroup();
                        AddAccelGroup(accel_group);
                  }

                  // The key name ends the path, e.g. "q" gives a path ending in "/MainWindow/q"
                  // that is mapped to Ctrl+Q through Keyval.FromName.
                  string path = "<OpenVPN-Admin>/MainWindow/" + key;

                  AccelMap.AddEntry(path, Keyval.FromName(key), ModifierType.ControlMask);

                  action.AccelGroup = accel_group;
                  action.AccelPath = path;
            }
      }

      // The window's box: the menu bar at its top, the toolbar under it once set.
      public class Appview : VBox
      {
            MenuBar menu;
            Toolbar toolbar;

            public Appview(string name) : base(false, 0)
            {
                  Name = name;
                  menu = new MenuBar();
                  PackStart(menu, false, false, 0);
            }

            public MenuShell Menu {
                  get {
                        return menu;
                  }
            }

            public Toolbar Toolbar {
                  get {
                        return toolbar;
                  }
                  set {
                        // A toolbar being replaced is removed before the new one is packed.
                        if (toolbar != null)
                              Remove(toolbar);
                        toolbar = value;
                        PackStart(toolbar, false, false, 0);
                        // Position 1 puts the toolbar right after the menu bar at position 0,
                        // whatever was packed after it.
                        ReorderChild(toolbar, 1);
                  }
            }
      }
}
