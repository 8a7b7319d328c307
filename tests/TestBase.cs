/*
 * Shared base class for every test class. It sets up Gtk once, reads private widgets, finds list
 * rows, runs openssl, answers message boxes and pumps the Gtk loop. xUnit creates a new instance
 * for each test and calls Dispose after it. Dispose stops test connections and deletes every
 * "oa-test" file. Parallel runs are disabled because all tests share these folders and the single
 * Gtk loop.
 */
using System;
using System.Diagnostics;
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
            /// <summary>
            /// Ends in a slash because paths are built by appending file names to it.
            /// </summary>
            public const string Folder = "/etc/openvpn/";

            static TestBase()
            {
                  Application.Init();
            }

            public static T Field<T>(object form, string name)
            {
                  // GetField does not return private fields declared on base classes, so each type
                  // up the chain is asked in turn.
                  for (Type type = form.GetType(); type != null; type = type.BaseType) {
                        FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                        if (field != null)
                              return (T) field.GetValue(form);
                  }
                  throw new ArgumentException(name);
            }

            // The row whose first column holds that name.
            public static bool Find(TreeModel model, string name, out TreeIter iter)
            {
                  for (bool valid = model.GetIterFirst(out iter); valid; valid = model.IterNext(ref iter))
                        if ((string) model.GetValue(iter, 0) == name)
                              return true;
                  return false;
            }

            public static string Run(string program, string args)
            {
                  Process p = Process.Start(new ProcessStartInfo(program, args) { UseShellExecute = false, RedirectStandardOutput = true });
                  // Output is read before waiting, so a full pipe cannot block the child. Standard
                  // error is not captured.
                  string output = p.StandardOutput.ReadToEnd();
                  p.WaitForExit();
                  Assert.Equal(0, p.ExitCode);
                  return output;
            }

            // Runs a job and answers the message box it may open; returns that box's text.
            public static string Answer(System.Action job)
            {
                  string message = null;
                  // A job that runs a dialog blocks in a nested main loop, which still dispatches
                  // this timer every 100 ms. Each visible message box gets its text recorded and
                  // is answered Ok. The result is null if none opened, or the last one's text if
                  // several did.
                  uint source = GLib.Timeout.Add(100, delegate {
                        foreach (Gtk.Window window in Gtk.Window.ListToplevels())
                              if (window is MessageDialog && window.Visible) {
                                    message = ((MessageDialog) window).Text;
                                    ((Dialog) window).Respond(ResponseType.Ok);
                              }
                        // Returning true keeps the timer running until it is removed below.
                        return true;
                  });
                  job();
                  GLib.Source.Remove(source);
                  return message;
            }

            public static void Pump()
            {
                  // The sleep gives other processes time to write, and the loop then runs the
                  // timers and events that became due.
                  System.Threading.Thread.Sleep(100);
                  while (Application.EventsPending())
                        Application.RunIteration();
            }

            public void Dispose()
            {
                  // Pid files are named "openvpn.<name>.pid". Substring(8) drops the eight
                  // characters of "openvpn.", so the connection is stopped before its files are
                  // deleted.
                  foreach (string pid in Directory.GetFiles("/var/run", "openvpn.oa-test*.pid"))
                        Configuration.Deactivate(Path.GetFileNameWithoutExtension(pid).Substring(8));
                  foreach (string dir in new string[] { Folder, "/var/run", "/var/log/openvpn" })
                        if (Directory.Exists(dir))
                              foreach (string file in Directory.GetFiles(dir, "*oa-test*"))
                                    File.Delete(file);
            }
      }
}
