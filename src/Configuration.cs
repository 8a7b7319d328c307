/*
 * Reads, edits and writes OpenVPN configuration files and starts, stops and reports on the openvpn
 * processes that run them. A static constructor fixes the folders, extension and executables once,
 * from fixed Unix paths or, on Windows NT, from the OpenVPN registry key. An instance stands for
 * one entry, a configuration file name without extension, whose directives sit in a name-value
 * collection loaded on construction and written back by Save. The static methods need only an
 * entry or key name and derive the config, key, pid, status and log paths from those folders.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Collections.Specialized;
using Gtk;
using Gdk;
using Mono.Unix;
using Mono.Unix.Native;
using Microsoft.Win32;

namespace OpenVPN.Admin
{
	// Handed the openvpn process's standard input when it asks for a key's pass phrase.
	public delegate void ActivateDelegate(StreamWriter input);

	public class Configuration
	{
		private string name;
		/// <summary>
		/// Name the file was loaded under; after a rename Save deletes that file once.
		/// </summary>
		private string oldname;
		private string filename;
		private string description = "";
		/// <summary>
		/// Directive names map to their arguments; a repeated directive holds one value per line,
		/// and a flag holds an empty string.
		/// </summary>
		private NameValueCollection entries;

		// OpenVPN Location
		static bool win32;
		static string config_dir;
		static string exe_path;
		static string log_dir;
		static string pid_dir;
		static string dir_char;

		// OpenSSL Location
		static string openssl = "openssl";

		// OpenVPN Configurations
		static string config_ext;
		
		/// <summary>
		/// Any platform other than Win32NT takes the fixed Unix paths. On NT without the OpenVPN
		/// registry key, every folder and exe_path stay null and win32 stays false.
		/// </summary>
		static Configuration()
		{
			if (Environment.OSVersion.Platform != PlatformID.Win32NT)
			{
				win32 = false;
				config_ext = "conf";
				config_dir = "/etc/openvpn";
				exe_path = "openvpn";
				log_dir = "/var/log/openvpn";
				pid_dir = "/var/run";
			}
			else
			{
				RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\OpenVPN");
				if (key != null) {
					win32 = true;
					config_ext = (string)key.GetValue("config_ext");
					config_dir = (string)key.GetValue("config_dir");
					exe_path = (string)key.GetValue("exe_path");
					log_dir = (string)key.GetValue("log_dir");
					pid_dir = log_dir;
					string dir = Path.GetDirectoryName(exe_path);
					string filename = dir + Path.DirectorySeparatorChar + "openssl.";
					if (File.Exists(filename + "exe"))
						openssl = filename + "exe";
					key.Close();
				}
			}

			dir_char = Path.DirectorySeparatorChar.ToString();
		}

		private static string QuoteArgument(string value)
		{
			return "\"" + ((value == null) ? "" : value.Replace("\"", "\\\"")) + "\"";
		}

		private static string FileFromEntry(string entry)
		{
			return config_dir + Path.DirectorySeparatorChar + entry + "." + config_ext;
		}

		private static string FileFromKey(string key)
		{
			return config_dir + Path.DirectorySeparatorChar + key + ".key";
		}

		private static string[] GetConfigFiles()
		{
			return Directory.GetFiles(config_dir, "*." + config_ext);
		}

		/// <summary>
		/// A missing or unreadable folder yields an empty list rather than an exception, unlike
		/// GetConfigFiles, and each name loses its folder and extension.
		/// </summary>
		private static string[] GetConfigEntries()
		{
			string[] files = new string[0];
			
			try { files = Directory.GetFiles(config_dir, "*." + config_ext); }
			catch { }
			
			for(int i=0;i<files.Length;i++)
				files[i] = Path.GetFileNameWithoutExtension(files[i]);
			return files;
		}

		private static string[] GetConfigKeys()
		{
			string[] files = new string[0];
			
			try { files = Directory.GetFiles(config_dir, "*.key"); }
			catch { }
			
			for(int i=0;i<files.Length;i++)
				files[i] = Path.GetFileNameWithoutExtension(files[i]);
			return files;
		}

		/// <summary>
		/// Returns the whole text or the first line (null for an empty file), and "" when the file
		/// is absent. If the read fails, it reads a copy at path.temp and deletes that copy in any
		/// case.
		/// </summary>
		public static string GetFileContents(string path, bool firstline)
		{
			if (File.Exists(path))
			{
				try
				{
					using(StreamReader sr = new StreamReader(path))
					{
						return (firstline) ? sr.ReadLine() : sr.ReadToEnd();
					}
				}
				catch
				{
					string temppath = path + ".temp";
					File.Copy(path, temppath);
					try 
					{
						using(StreamReader sr = new StreamReader(temppath))
						{
							return (firstline) ? sr.ReadLine() : sr.ReadToEnd();
						}
					}
					finally
					{
						File.Delete(temppath);
					}
				}
			}
			return "";
		}
		
		public static string GetFileContents(string path)
		{
			return GetFileContents(path, false);
		}

		/// <summary>
		/// Example: with only two "bytes,N" lines, holding 10 and 20, the result is TUN/TAP (10,20)
		/// TCP/UDP (,), since the failing lookups are caught. Without the file it reports Inactive.
		/// </summary>
		public static string GetStatusFromEntry(string entry)
		{
			string path = pid_dir + Path.DirectorySeparatorChar + "openvpn." + entry + ".status";
			string contents = GetFileContents(path);
			string tuntap_read = "";
			string tuntap_write = "";
			string tcpudp_read = "";
			string tcpudp_write = "";
			if (!File.Exists(path))
				return "Inactive";
			if (contents == null || contents == "")
				return "Cannot retrieve connection status";
			
			MatchCollection mc = Regex.Matches(contents, @"bytes\,(\d+)");
			try
			{
				tuntap_read = mc[0].Result("$1");
				tuntap_write = mc[1].Result("$1");
				tcpudp_read = mc[2].Result("$1");
				tcpudp_write = mc[3].Result("$1");
			}
			catch
			{
			}
			return String.Format("TUN/TAP ({0},{1}) TCP/UDP ({2},{3})",tuntap_read,tuntap_write, tcpudp_read, tcpudp_write);
		}
		
		// -------------------------------
		// Configuration Entries
		// -------------------------------
		public Configuration(string entry)
		{
			entries = new NameValueCollection();
			filename = FileFromEntry(entry);
			name = entry;
			oldname = entry;
			if (File.Exists(filename))
				Load();
		}

		/// <summary>
		/// Flags are directives without arguments: true adds the key once with an empty value,
		/// false drops every value of it.
		/// </summary>
		public void SetBool(string key, bool value)
		{
			if (value)
			{
				if (entries[key] == null)
					entries.Add(key, "");
			}
			else
				entries.Remove(key);
		}

		public bool GetBool(string key)
		{
			return (entries[key] != null);
		}

		private void Load()
		{
			string line;
			string key;
			string value;
			string[] valuepair;
			char[]space = new char[] {' '};
			char[]colon = new char[] {':'};
			using(StreamReader sr = new StreamReader(FileName))
			{
				while (sr.Peek() >= 0)
				{
					line = sr.ReadLine().Trim();
					// Blank lines and those starting with # or ; are skipped, but "# description:"
					// sets Description, the last one winning. Other lines split at the first
					// space: "remote host 1194" gives key remote, value "host 1194".
					if (line.Length > 0 && line[0] != '#' && line[0] != ';')
					{
						valuepair = line.Split(space,2);
						key = (valuepair.Length>0) ? valuepair[0].Trim() : "";
						value = (valuepair.Length>1) ? valuepair[1].Trim() : "";
						entries.Add(key, value);
					}
					else if (line.StartsWith("# description:"))
					{
						valuepair = line.Split(colon,2);
						description = (valuepair.Length>1) ? valuepair[1].Trim() : "";
					}

				}
			}
		}

		public void Save()
		{
			// The path is rebuilt from Name, so a renamed entry gets a new file; the old one is
			// deleted only after the write completes.
			filename = FileFromEntry(name);

			using(StreamWriter sw = new StreamWriter(FileName))
			{
				if (description != "" && description != null)
					sw.WriteLine("# description: " + description);
				// Values come out grouped by key in order of each key's first appearance, so
				// "remote a", "proto udp", "remote b" are written as remote a, remote b, proto
				// udp.
				foreach (string key in entries.AllKeys)
				{
					foreach (string value in entries.GetValues(key))
						sw.WriteLine(key + ((value=="") ? "" : " " + value));
				}
			}
			if (name != oldname)
			{
				File.Delete(FileFromEntry(oldname));
				oldname = name;
			}
		}

		public static void Delete(string entry)
		{
			File.Delete(FileFromEntry(entry));
		}

		public static void AddKey(string file)
		{
			if (File.Exists(file))
				File.Copy(file,
				          config_dir + 
				          Path.DirectorySeparatorChar +
				          Path.GetFileName(file),
				          true);
		}
		
		public static void DeleteKey(string key)
		{
			File.Delete(FileFromKey(key));
			File.Delete(config_dir +
			             Path.DirectorySeparatorChar +
			             key + ".crt");
		}

		public static void ClearKey(string key, string passphrase)
		{
			// The same quoted path fills -in and -out, so the key is rewritten in place; without
			// -des3 openssl writes it unencrypted, after reading the passphrase from stdin.
			string args = String.Format("rsa -passin stdin -in {0} -out {0}",
			                            QuoteArgument(FileFromKey(key)));
			Process p = new Process();
			p.StartInfo.UseShellExecute = false;
			p.StartInfo.RedirectStandardOutput = true;
			p.StartInfo.RedirectStandardError = true;
			p.StartInfo.RedirectStandardInput = true;
			p.StartInfo.CreateNoWindow = true;
			p.StartInfo.WorkingDirectory = config_dir;
			p.StartInfo.FileName = openssl;
			p.StartInfo.Arguments = args;
			p.EnableRaisingEvents = true;
			p.Start();
			p.StandardInput.WriteLine(passphrase);
			p.StandardInput.Close();
			p.WaitForExit();
			// Success is judged by openssl's first stderr line being "writing RSA key"; anything
			// else is reported as a wrong passphrase.
			if (p.StandardError.ReadLine().Trim() != "writing RSA key")
			{
				throw new Exception("Invalid passphrase");
			}
		}


		public static void ChangeKey(string key, string passphrase, string newpassphrase)
		{
			// With both passwords from stdin, openssl reads the first line for -passin and the
			// second for -passout, matching the two writes below; -des3 encrypts the rewritten key
			// again.
			string args = String.Format("rsa -des3 -passin stdin -passout stdin -in {0} -out {0}",
			                            QuoteArgument(FileFromKey(key)));
			Process p = new Process();
			p.StartInfo.UseShellExecute = false;
			p.StartInfo.RedirectStandardOutput = true;
			p.StartInfo.RedirectStandardError = true;
			p.StartInfo.RedirectStandardInput = true;
			p.StartInfo.CreateNoWindow = true;
			p.StartInfo.WorkingDirectory = config_dir;
			p.StartInfo.FileName = openssl;
			p.StartInfo.Arguments = args;
			p.EnableRaisingEvents = true;
			p.Start();
			p.StandardInput.WriteLine(passphrase);
			p.StandardInput.WriteLine(newpassphrase);
			p.StandardInput.Close();
			p.WaitForExit();
			if (p.StandardError.ReadLine().Trim() != "writing RSA key")
			{
				throw new Exception(Catalog.GetString("Invalid passphrase"));
			}
		}

		// Start/Stop openvpn config
		public static bool Activate(string entry, ActivateDelegate input)
		{
			// Pid, log and status paths come from the entry name; the status is rewritten every
			// second in version 2 format, and the result is whether the pid file exists at the
			// end.
			string configfile = FileFromEntry(entry);
			string workingdir = config_dir;
			string pidfile = pid_dir + dir_char + "openvpn." + entry + ".pid";
			string logfile = log_dir + dir_char + entry + ".log";
			string statusfile = pid_dir + dir_char + "openvpn." + entry + ".status";
			string args;
			if (win32)
				args = String.Format(
					"--service x 0 --writepid \"{0}\" --config \"{1}\" --log \"{2}\" --status \"{3}\" 1 --status-version 2 --cd \"{4}\"",
					pidfile, configfile, logfile, statusfile, workingdir);
			else
				args = String.Format(
					"--daemon --writepid \"{0}\" --config \"{1}\" --log \"{2}\" --status \"{3}\" 1 --status-version 2 --cd \"{4}\"",
					pidfile, configfile, logfile, statusfile, workingdir);

			Directory.CreateDirectory(log_dir);
			Process p = new Process();
			p.StartInfo.UseShellExecute = false;
			p.StartInfo.RedirectStandardOutput = true;
			p.StartInfo.RedirectStandardError = !win32;
			p.StartInfo.RedirectStandardInput = true;
			p.StartInfo.CreateNoWindow = true;
			p.StartInfo.FileName = exe_path;
			p.StartInfo.Arguments = args;
			p.StartInfo.WorkingDirectory = workingdir;
			p.EnableRaisingEvents = false;
			p.Start();
			// Gives openvpn time to reach its passphrase prompt before the log is read: up to 3
			// seconds on Windows.
			if (win32)
				p.WaitForExit(3000);
			else
				try { p.WaitForInputIdle(); }
				catch (InvalidOperationException) { } // it has already exited: nothing left to wait for

			string log = GetFileContents(logfile);
			// The prompt is detected in the log file, not in the process output; the caller's
			// delegate then writes the passphrase into openvpn's stdin.
			if (log.IndexOf("Enter PEM pass phrase:") > 0 ||
			    log.IndexOf("Enter Private Key Pass") > 0)
			{
				input( p.StandardInput );
			}

			// After up to 5 seconds for exit, the loop polls the pid file at most 50 times at 100
			// ms, about 5 more seconds.
			p.WaitForExit(5000);
			
			// the daemon writes its pid file after its parent has exited
			for (int i = 0; i < 50 && !File.Exists(pidfile); i++)
				System.Threading.Thread.Sleep(100);
			return File.Exists(pidfile);
			
		}

		public static void Deactivate(string entry)
		{
			// Sends SIGKILL to the pid on the pid file's first line, then removes the pid and
			// status files so the entry reads as inactive. A missing or non-numeric pid file makes
			// int.Parse throw before anything is deleted.
			string pidfile = pid_dir + dir_char + "openvpn." + entry + ".pid";
			string statfile = pid_dir + dir_char + "openvpn." + entry + ".status";
			int pid = int.Parse(GetFileContents(pidfile, true));
			Syscall.kill(pid,Signum.SIGKILL);
			File.Delete(pidfile);
			File.Delete(statfile);
		}

		public static string LogContents(string entry)
		{
			string logfile = log_dir + dir_char + entry + ".log";
			return GetFileContents(logfile);
		}
		
		public static bool IsLocked(string entry)
		{
			// A lock is only the presence of entry.lock beside the configuration; its contents are
			// not read.
			string lockfile = config_dir + dir_char + entry + ".lock";
			return File.Exists(lockfile);
		}

		// -------------------------------
		// Public Static Properties
		// -------------------------------
		
		public static string[] Entries 
		{
			get { return GetConfigEntries(); }
		}
		
		public static string[] Files 
		{
			get { return GetConfigFiles(); }
		}
		
		public static string[] Keys 
		{
			get { return GetConfigKeys(); }
		}

		// -------------------------------
		// Public Instance Properties
		// -------------------------------

		public string Name
		{
			get { return name; }
			set { name = value; }
		}

		public string FileName
		{
			get { return filename; }
		}

		public string Description
		{
			get { return description; }
			set { description = value; }
		}

		public bool Active
		{
			// Active means only that the pid file exists; the process itself is not checked.
			get { return File.Exists(pid_dir + @"/openvpn." + this.Name + ".pid"); }
		}

		public string this[string key]
		{
			get
			{
				string value;
				// name, filename and active come from properties in any letter case; other keys
				// return their first value, or "" when absent, matched without regard to case as a
				// default NameValueCollection does.
				switch (key.ToLower())
				{
						case "name":
							value = Name;
							break;
						case "filename":
							value = FileName;
							break;
						case "active":
							value = (Active ? "Active" : "Inactive" );
							break;
						default:
							value = (entries.GetValues(key) == null) ? null : entries.GetValues(key)[0];
							break;
				}
				return (value == null) ? "" : value;
			}
			set
			{
				// Blank text removes every value of the key; a key not yet present is added.
				if (value.Trim() == "")
					entries.Remove(key);
				else if (entries[key] == null)
					entries.Add(key, value);
				else
				{
					// only the first of a repeated directive is edited; the others stay
					string[] values = entries.GetValues(key);
					// Assigning through the indexer replaces all values, so the saved later ones
					// are added back. Example: remote a, remote b set to c gives remote c, remote
					// b.
					entries[key] = value;
					for (int i = 1; i < values.Length; i++)
						entries.Add(key, values[i]);
				}
			}
		}
	}
}
