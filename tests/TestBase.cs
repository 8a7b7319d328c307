using System;
using System.IO;
using System.Reflection;
using Gtk;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OpenVPN.Admin.Tests
{
      // Gtk set up once, the forms' private widgets, and the program's files removed after each test.
      public class TestBase : IDisposable
      {
            public const string Folder = "/etc/openvpn/";

            static TestBase()
            {
                  Application.Init();
            }

            public static T Field<T>(object form, string name)
            {
                  for (Type type = form.GetType(); type != null; type = type.BaseType) {
                        FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                        if (field != null)
                              return (T) field.GetValue(form);
                  }
                  throw new ArgumentException(name);
            }

            // Runs a job and answers the message box it may open; returns that box's text.
            public static string Answer(System.Action job)
            {
                  string message = null;
                  uint source = GLib.Timeout.Add(100, delegate {
                        foreach (Gtk.Window window in Gtk.Window.ListToplevels())
                              if (window is MessageDialog && window.Visible) {
                                    message = ((MessageDialog) window).Text;
                                    ((Dialog) window).Respond(ResponseType.Ok);
                              }
                        return true;
                  });
                  job();
                  GLib.Source.Remove(source);
                  return message;
            }

            public static void Pump()
            {
                  System.Threading.Thread.Sleep(100);
                  while (Application.EventsPending())
                        Application.RunIteration();
            }

            public void Dispose()
            {
                  foreach (string pid in Directory.GetFiles("/var/run", "openvpn.oa-test*.pid"))
                        Configuration.Deactivate(Path.GetFileNameWithoutExtension(pid).Substring(8));
                  foreach (string dir in new string[] { Folder, "/var/run", "/var/log/openvpn" })
                        if (Directory.Exists(dir))
                              foreach (string file in Directory.GetFiles(dir, "*oa-test*"))
                                    File.Delete(file);
            }
      }
}
