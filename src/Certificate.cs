/*
 * Holds the subject of a certificate request and, in Make, runs the openssl tool to create a new
 * RSA key and a request for it in the target folder. Callers set the properties first and then
 * call Make, which also sets the file names that KeyFile and RequestFile join to the folder. On
 * Windows the constructor takes openssl.exe and openssl.conf from beside the OpenVPN executable
 * named in the registry when they exist; otherwise the plain name openssl is run with no config
 * file.
 */
using System;
using System.IO;
using System.Diagnostics;
using Mono.Unix;
using Microsoft.Win32;

namespace OpenVPN.Admin
{
	public class Certificate
	{
		bool win32;
		string openssl = "openssl";
		string config = "";
		string keysize = "1024";
		string name;
		string email;
		string country;
		string state;
		string city;
		string organization;
		string unit;
		string passphrase;
		string path;
		string fileprefix;
		string keyfile;
		string requestfile;
		
		public Certificate()
		{
			win32 = (Environment.OSVersion.Platform == PlatformID.Win32NT ||
			         Environment.OSVersion.Platform == PlatformID.Win32Windows ||
			         Environment.OSVersion.Platform == PlatformID.Win32S);

			if (win32) {
				RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\OpenVPN");
				if (key != null) {
					string dir = System.IO.Path.GetDirectoryName(key.GetValue("exe_path").ToString());
					string filename = dir + System.IO.Path.DirectorySeparatorChar + "openssl.";
					if (File.Exists(filename + "exe"))
						openssl = filename + "exe";
					if (File.Exists(filename + "conf"))
						config = filename + "conf";
				}
			}
		}

		/// <summary>
		/// Wraps the value in double quotes and escapes inner quotes with a backslash; null becomes
		/// "". Example: a"b gives "a\"b".
		/// </summary>
		private static string QuoteArgument(string value)
		{
			return "\"" + ((value == null) ? "" : value.Replace("\"", "\\\"")) + "\"";
		}
		
		public void Make()
		{
			// The recheck turns a folder that still does not exist after creation into a localized
			// error.
			if (!Directory.Exists(path)) {
				Directory.CreateDirectory(path);
				if (!Directory.Exists(path))
					throw new Exception(Catalog.GetString("Invalid folder name!"));
			}

			// Bare names suffice because openssl runs with the target folder as its working
			// directory.
			keyfile = fileprefix + ".key";
			requestfile = fileprefix + ".csr";
			
			// Empty fields are left out. Example: name vpn, country DE, all else empty gives
			// /CN=vpn/C=DE.
			string subj = "/CN=" + name;
			subj += (email=="") ? "" : "/emailAddress=" + email;
			subj += (country=="") ? "" : "/C=" + country;
			subj += (state=="") ? "" : "/ST=" + state;
			subj += (city=="") ? "" : "/L=" + city;
			subj += (organization=="") ? "" : "/O=" + organization;
			subj += (unit=="") ? "" : "/OU=" + unit;
			
			string args = String.Format("req -days 3650 -newkey {0} -keyout {1} -out {2} -subj {3} -passout stdin",
			                            QuoteArgument("rsa:" + keysize),QuoteArgument(keyfile),QuoteArgument(requestfile),QuoteArgument(subj));
			if (config != "")
				args += String.Format(" -config \"{0}\"",config);
			
			
			Console.WriteLine(openssl + " " + args);
			Process p = new Process();
			p.StartInfo.UseShellExecute = false;
			p.StartInfo.RedirectStandardOutput = false;
			p.StartInfo.RedirectStandardError = true;
			p.StartInfo.RedirectStandardInput = true;
			p.StartInfo.CreateNoWindow = true;
			p.StartInfo.WorkingDirectory = path;
			p.StartInfo.FileName = openssl;
			p.StartInfo.Arguments = args;
			p.EnableRaisingEvents = true;
			p.Start();
			// The passphrase goes as one line; closing stdin marks the end of input for openssl.
			p.StandardInput.WriteLine(passphrase);
			p.StandardInput.Close();
			// Standard error is read to its end before waiting, and on a nonzero exit code its
			// text becomes the exception message.
			string error = p.StandardError.ReadToEnd();
			p.WaitForExit();
			if (p.ExitCode != 0)
				throw new Exception(error);
		}
		
		
		public string KeySize
		{
			get { return keysize; }
			set { keysize = value; }
		}

		public string Name
		{
			get { return name; }
			set { name = value; }
		}

		public string EMail
		{
			get { return email; }
			set { email = value; }
		}

		public string Country
		{
			get { return country; }
			set { country = value; }
		}
		
		public string State
		{
			get { return state; }
			set { state = value; }
		}

		public string City
		{
			get { return city; }
			set { city = value; }
		}

		public string Organization
		{
			get { return organization; }
			set { organization = value; }
		}

		public string Unit
		{
			get { return unit; }
			set { unit = value; }
		}

		public string Passphrase
		{
			get { return passphrase; }
			set { passphrase = value; }
		}

		public string Path
		{
			get { return path; }
			set { path = value; }
		}

		public string FilePrefix
		{
			get { return fileprefix; }
			set { fileprefix = value; }
		}

		public string KeyFile
		{
			// Before Make has run, keyfile is null and this yields the folder followed by the
			// separator alone.
			get { return path + System.IO.Path.DirectorySeparatorChar + keyfile; }
		}

		public string RequestFile
		{
			get { return path + System.IO.Path.DirectorySeparatorChar + requestfile; }
		}

	}
}
