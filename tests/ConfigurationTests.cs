/*
 * xUnit tests for Configuration, run against real files in TestBase.Folder and /var/run. They
 * cover reading, editing, renaming and saving a config, listing, locking and deleting entries,
 * parsing status files, and managing keys with openssl. Every fixture file name contains
 * "oa-test", so TestBase.Dispose removes it after each test.
 */
using System;
using System.IO;
using Xunit;

namespace OpenVPN.Admin.Tests
{
      public class ConfigurationTests : TestBase
      {
            [Fact]
            public void ConfigurationIsReadSavedAndRenamed()
            {
                  // The fixture has a description comment, options disabled with ";" and "#", two
                  // "remote" lines, and a bare flag.
                  File.WriteAllText(Folder + "oa-test-a.conf",
                                    "# description: Office link\n; remote old.example.org\n#dev tap\ndev null\nremote vpn.example.org 1194\nnobind\n" +
                                    "remote backup.example.org 1194\nverb 3\n");

                  Configuration cfg = new Configuration("oa-test-a");
                  Assert.Equal("Office link", cfg.Description);
                  // "#dev tap" is ignored, so dev reads "null". The indexer returns the first
                  // remote line's value.
                  Assert.Equal("null", cfg["dev"]);
                  Assert.Equal("vpn.example.org 1194", cfg["remote"]);
                  // A bare option reads as true, and an option not in the file reads as false.
                  Assert.True(cfg.GetBool("nobind"));
                  Assert.False(cfg.GetBool("persist-key"));
                  Assert.Equal("Inactive", cfg["active"]);

                  // After the rename, Save writes the new file and removes the old one.
                  cfg.Name = "oa-test-b";
                  cfg.Description = "Home link";
                  // A blank value drops the option: the saved file has no "verb" line.
                  cfg["verb"] = " ";
                  cfg["port"] = "1195";
                  cfg.SetBool("nobind", false);
                  cfg.SetBool("persist-key", true);
                  cfg.Save();

                  Assert.False(File.Exists(Folder + "oa-test-a.conf"));
                  // Disabled lines are not kept, and both remote lines are. The new options follow
                  // in the order they were set: "port 1195" with its value, then "persist-key" as
                  // a bare flag. "nobind" disappears once set to false.
                  Assert.Equal(new string[] { "# description: Home link", "dev null", "remote vpn.example.org 1194", "remote backup.example.org 1194",
                                             "port 1195", "persist-key" },
                               File.ReadAllLines(Folder + "oa-test-b.conf"));
            }

            [Fact]
            public void EntriesLocksAndDelete()
            {
                  File.WriteAllText(Folder + "oa-test-a.conf", "dev null\n");
                  Assert.Contains("oa-test-a", Configuration.Entries);

                  Assert.False(Configuration.IsLocked("oa-test-a"));
                  // The mere presence of a matching .lock file, even an empty one, makes the entry
                  // locked.
                  File.WriteAllText(Folder + "oa-test-a.lock", "");
                  Assert.True(Configuration.IsLocked("oa-test-a"));

                  Configuration.Delete("oa-test-a");
                  Assert.DoesNotContain("oa-test-a", Configuration.Entries);
            }

            [Fact]
            public void StatusIsReadFromTheStatusFile()
            {
                  // With no status file the status is "Inactive", and an empty file gives an error
                  // text. A full file is reduced to TUN/TAP and TCP/UDP read and write counts:
                  // 10,20 and 30,40 here. The "Auth read bytes" line is not shown.
                  Assert.Equal("Inactive", Configuration.GetStatusFromEntry("oa-test-a"));
                  File.WriteAllText("/var/run/openvpn.oa-test-a.status", "");
                  Assert.Equal("Cannot retrieve connection status", Configuration.GetStatusFromEntry("oa-test-a"));
                  File.WriteAllText("/var/run/openvpn.oa-test-a.status",
                                    "OpenVPN STATISTICS\nUpdated,2026-01-01 00:00:00\nTUN/TAP read bytes,10\nTUN/TAP write bytes,20\n" +
                                    "TCP/UDP read bytes,30\nTCP/UDP write bytes,40\nAuth read bytes,5\nEND\n");
                  Assert.Equal("TUN/TAP (10,20) TCP/UDP (30,40)", Configuration.GetStatusFromEntry("oa-test-a"));
            }

            [Fact]
            public void KeysAreAddedChangedClearedAndDeleted()
            {
                  // The key is created outside Folder and the temporary folder is deleted straight
                  // after AddKey. The later checks read Folder + "oa-test-k.key", so AddKey must
                  // leave a copy there.
                  string dir = Path.Combine(Path.GetTempPath(), "oa-test-keys");
                  Directory.CreateDirectory(dir);
                  try {
                        Run("openssl", "genrsa -aes256 -passout pass:old -out " + dir + "/oa-test-k.key 2048");
                        Configuration.AddKey(dir + "/oa-test-k.key");
                  }
                  finally {
                        Directory.Delete(dir, true);
                  }
                  Assert.Contains("oa-test-k", Configuration.Keys);

                  // A wrong current passphrase throws exactly Exception. After the change, the old
                  // passphrase is rejected the same way.
                  Assert.Throws<Exception>(() => Configuration.ChangeKey("oa-test-k", "wrong", "new"));
                  Configuration.ChangeKey("oa-test-k", "old", "new");
                  Assert.Throws<Exception>(() => Configuration.ClearKey("oa-test-k", "old"));
                  Configuration.ClearKey("oa-test-k", "new");
                  // Clearing removes the encryption: no "ENCRYPTED" marker is left, and openssl
                  // checks the key with an empty passphrase. Run fails the test on a nonzero exit
                  // code.
                  Assert.DoesNotContain("ENCRYPTED", File.ReadAllText(Folder + "oa-test-k.key"));
                  Run("openssl", "rsa -check -noout -passin pass: -in " + Folder + "oa-test-k.key");

                  // DeleteKey also removes the certificate with the same base name.
                  File.WriteAllText(Folder + "oa-test-k.crt", "");
                  Configuration.DeleteKey("oa-test-k");
                  Assert.False(File.Exists(Folder + "oa-test-k.key"));
                  Assert.False(File.Exists(Folder + "oa-test-k.crt"));
            }
      }
}
