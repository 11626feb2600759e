/*
 * Runs LiMaZipAndSend in two ways. The mail tests build registry files, a log folder and licence
 * files under a fresh root, start the program's assembly in a separate mono process, and then
 * inspect the backup zip and .eml file it leaves in that root's temp folder. The archive tests
 * call LogArchive directly on folders under the same root. xUnit builds one instance per test, so
 * each test gets its own root, and Dispose removes that root together with any licence files the
 * test created.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using LiMaZipAndSend;
using Xunit;

// LogArchive keeps static state, so these tests must not run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LiMa.Tests
{
      /// <summary>
      /// Mono reads TMPDIR and MONO_REGISTRY_PATH once a process, so the mail tests start the
      /// program itself with its own temp folder, registry and ApplicationData
      /// (XDG_CONFIG_HOME). Licence files missing under /usr/share are written and removed
      /// again.
      /// </summary>
      public class ZipAndSendTests : IDisposable
      {
            /// <summary>
            /// The Guid suffix keeps each test's files apart from those of earlier or interrupted
            /// runs.
            /// </summary>
            readonly string root = Path.Combine(Path.GetTempPath(), "lima-tests-" + Guid.NewGuid());
            readonly string tmp;
            readonly string logs;
            /// <summary>
            /// This folder lies outside root, in the machine-wide application data, so its files
            /// cannot go away with root and are tracked one by one in createdLicenceFiles.
            /// </summary>
            readonly string commonLicence = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DORSAVEL");
            readonly List<string> createdLicenceFiles = new List<string>();

            public ZipAndSendTests()
            {
                  tmp = Path.Combine(root, "tmp");
                  logs = Path.Combine(root, "logs");
                  Directory.CreateDirectory(tmp);
            }

            public void Dispose()
            {
                  // Only files this test wrote are deleted. FlexNet is tried before its parent
                  // because Directory.Delete without recursion fails on a folder that still has
                  // entries. The emptiness check keeps folders that hold files which were there
                  // before.
                  createdLicenceFiles.ForEach(File.Delete);
                  foreach (string folder in new[] { Path.Combine(commonLicence, "FlexNet"), commonLicence })
                  {
                        if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
                        {
                              Directory.Delete(folder);
                        }
                  }
                  // A recursive delete removes tmp, logs, registry and config in one step.
                  Directory.Delete(root, true);
            }

            static void WriteFile(string path, string text)
            {
                  Directory.CreateDirectory(Path.GetDirectoryName(path));
                  File.WriteAllText(path, text);
            }

            /// <summary>
            /// FullName is the path inside the archive. The asserts compare it with bare file
            /// names, so they require the program to store entries without folders, including the
            /// log that sits in a subfolder.
            /// </summary>
            static string[] Entries(string zip)
            {
                  using (ZipArchive archive = ZipFile.OpenRead(zip))
                  {
                        return archive.Entries.Select(entry => entry.FullName).ToArray();
                  }
            }

            /// <summary>
            /// Mono's registry files for what the installer and a mail client leave on Windows,
            /// a LiMa log folder with a subfolder, and the licence files.
            /// </summary>
            void SetUpMail(string enableErrorReporting)
            {
                  // Each folder under registry stands for a key below LocalMachine, and its
                  // values.xml holds that key's values. The empty name in the mail client key is
                  // the key's default value.
                  string machine = Path.Combine(root, "registry", "LocalMachine", "software");
                  WriteFile(Path.Combine(machine, "clients", "mail", "values.xml"), "<values><value name=\"\" type=\"string\">Mail client</value></values>");
                  // The parameter ("yes" or "no") sets EnableErrorReporting. The address value
                  // holds two addresses separated only by a comma, and the first mail test expects
                  // them in the To header joined by a comma and a space.
                  WriteFile(Path.Combine(machine, "lima", "values.xml"), "<values><value name=\"EnableErrorReporting\" type=\"string\">" + enableErrorReporting + "</value><value name=\"address\" type=\"string\">first@example.com,second@example.com</value></values>");
                  // DefaultLogPathName points the program at this test's logs folder.
                  WriteFile(Path.Combine(machine, "dorsavel", "general", "values.xml"), "<values><value name=\"DefaultLogPathName\" type=\"string\">" + logs + "</value></values>");

                  WriteFile(Path.Combine(logs, "LiMa", "LiMa_Service_20260101_100000.log"), "service log");
                  // This log lies one level down, so the zip test also checks that subfolders are
                  // collected.
                  WriteFile(Path.Combine(logs, "LiMa", "sub", "LiMa_Checkout_20260102_100000.log"), "checkout log");

                  string user = Path.Combine(root, "config", "DORSAVEL");
                  foreach (string file in new[] { Path.Combine(commonLicence, "LicensingDataCommon.txt"), Path.Combine(commonLicence, "LicensingRegistryData.xml"), Path.Combine(commonLicence, "FlexNet", "test.lic"), Path.Combine(user, "LicensingDataUser.txt"), Path.Combine(user, "LicensingRegistryData.xml") })
                  {
                        // A licence file that already exists is left untouched and not registered,
                        // so Dispose never deletes it.
                        if (!File.Exists(file))
                        {
                              WriteFile(file, "sample licence data");
                              createdLicenceFiles.Add(file);
                        }
                  }
            }

            int RunProgram()
            {
                  // CodeBase is a file URI; LocalPath turns it into a file path, which is quoted
                  // in case it contains spaces. The argument 9.9 comes back as "V9.9" in the mail
                  // subject.
                  ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + new Uri(typeof(MailLogFiles).Assembly.CodeBase).LocalPath + "\" 9.9") { UseShellExecute = false };
                  start.EnvironmentVariables["TMPDIR"] = tmp;
                  start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(root, "registry");
                  // XDG_CONFIG_HOME decides where ApplicationData resolves, which is why the user
                  // licence files go under root/config.
                  start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(root, "config");
                  using (Process program = Process.Start(start))
                  {
                        // A program that runs for more than 60 s fails this assert instead of
                        // blocking the test run.
                        Assert.True(program.WaitForExit(60000));
                        return program.ExitCode;
                  }
            }

            [Fact]
            public void PackAndSendLogsZipsLogsAndLicenceFilesIntoTheMail()
            {
                  SetUpMail("yes");

                  RunProgram();

                  // Single fails on zero or on several matches, so the program must write exactly
                  // one BACKUP_LiMa.*.zip in tmp/BACKUP.
                  string zip = Directory.GetFiles(Path.Combine(tmp, "BACKUP"), "BACKUP_LiMa.*.zip").Single();
                  // Subset allows extra entries. LicensingRegistryData.xml exists both in the
                  // common folder and in the user folder, so the second copy is expected under the
                  // name "LicensingRegistryData.xml_0".
                  Assert.Subset(new HashSet<string>(Entries(zip)), new HashSet<string> { "LiMa_Service_20260101_100000.log", "LiMa_Checkout_20260102_100000.log", "LicensingDataCommon.txt", "LicensingRegistryData.xml", "LicensingRegistryData.xml_0", "LicensingDataUser.txt", "test.lic" });

                  string[] mail = File.ReadAllLines(Directory.GetFiles(tmp, "*.eml").Single());
                  Assert.Equal("X-Unsent: 1", mail[0]);
                  Assert.Contains("To: first@example.com, second@example.com", mail);
                  Assert.Contains("Subject: LiMa V9.9 - failed", mail);
                  // The From header must be absent in any casing.
                  Assert.DoesNotContain(mail, line => line.StartsWith("From:", StringComparison.OrdinalIgnoreCase));
                  Assert.Contains(mail, line => line.Equals("Content-Disposition: attachment; filename=" + Path.GetFileName(zip), StringComparison.OrdinalIgnoreCase));
            }

            [Fact]
            public void PackAndSendLogsStopsWhenNoMailClientIsRegisteredOrErrorReportingIsOff()
            {
                  SetUpMail("yes");
                  // Removing the Clients key leaves no mail client registered. The second
                  // SetUpMail call rewrites every registry file, with reporting switched off this
                  // time. Both runs must exit with 0.
                  Directory.Delete(Path.Combine(root, "registry", "LocalMachine", "software", "clients"), true);
                  Assert.Equal(0, RunProgram());

                  SetUpMail("no");
                  Assert.Equal(0, RunProgram());

                  // Neither stop case may create a backup folder or a draft mail.
                  Assert.False(Directory.Exists(Path.Combine(tmp, "BACKUP")));
                  Assert.Empty(Directory.GetFiles(tmp, "*.eml"));
            }

            [Fact]
            public void PackAndSendLogsNotesAnArchiveOver15MBInsteadOfAttachingIt()
            {
                  SetUpMail("yes");
                  // 16 MB of random bytes barely compress, so the zip alone goes past 15 MB. Seed
                  // 1 gives the same bytes on every run.
                  byte[] noise = new byte[16 * 1024 * 1024];
                  new Random(1).NextBytes(noise);
                  File.WriteAllBytes(Path.Combine(logs, "LiMa", "big.log"), noise);

                  RunProgram();

                  // Once the zip has passed 4 MB, the older logs are left out.
                  Assert.DoesNotContain("LiMa_Service_20260101_100000.log", Entries(Directory.GetFiles(Path.Combine(tmp, "BACKUP")).Single()));
                  string mail = File.ReadAllText(Directory.GetFiles(tmp, "*.eml").Single());
                  Assert.Contains("Note: Log size is more than 15MB.", mail);
                  // The text is lowercased, so an attachment header in any casing fails the test.
                  Assert.DoesNotContain("content-disposition: attachment", mail.ToLowerInvariant());
            }

            [Fact]
            public void ArchiveZipsOneFolderNewestFirstIntoBackupAndRemovesIt()
            {
                  string folder = Path.Combine(logs, "SETUP_1");
                  // The dates in the names set the expected order. The January and March files sit
                  // at the top level and February sits in sub, so the test can show that sorting
                  // follows the name, not the folder.
                  WriteFile(Path.Combine(folder, "a_b_20240101_120000.log"), "january");
                  WriteFile(Path.Combine(folder, "a_b_20240301_120000.log"), "march");
                  WriteFile(Path.Combine(folder, "sub", "a_b_20240201_120000.log"), "february");
                  WriteFile(Path.Combine(folder, "same.log"), "one");
                  WriteFile(Path.Combine(folder, "sub", "same.log"), "two");
                  WriteFile(Path.Combine(folder, "with space.txt"), "space");

                  List<string> files = LogArchive.ArchiveLogFiles(folder);
                  // Only the a_b_ names are checked. Their order is newest date first: 20240301,
                  // 20240201, 20240101.
                  Assert.Equal(new[] { "a_b_20240301_120000.log", "a_b_20240201_120000.log", "a_b_20240101_120000.log" }, files.Select(Path.GetFileName).Where(name => name.StartsWith("a_b_")));

                  string zip = LogArchive.Archive(files, folder);
                  // The zip goes into a BACKUP folder beside the archived folder and is named
                  // BACKUP_ followed by the folder name.
                  Assert.Equal(Path.Combine(logs, "BACKUP", "BACKUP_SETUP_1.zip"), zip);
                  // The second same.log is stored as "same.log_0", and the space in "with
                  // space.txt" becomes an underscore.
                  Assert.Subset(new HashSet<string>(Entries(zip)), new HashSet<string> { "a_b_20240101_120000.log", "a_b_20240201_120000.log", "a_b_20240301_120000.log", "same.log", "same.log_0", "with_space.txt" });
                  Assert.False(Directory.Exists(folder));

                  // A later call that adds to the same zip and fails leaves the earlier zip in place.
                  WriteFile(Path.Combine(folder, "again.log"), "again");
                  // The list names a file that does not exist, so this call must throw an
                  // ArgumentException or a subclass. The zip from the first call must still exist
                  // afterwards.
                  Assert.ThrowsAny<ArgumentException>(() => LogArchive.Archive(new List<string> { Path.Combine(folder, "again.log"), Path.Combine(folder, "missing.log") }, folder));
                  Assert.True(File.Exists(zip));
            }

            [Fact]
            public void RenameLogFolderAddsTheTime()
            {
                  string folder = Path.Combine(logs, "LiMa");
                  WriteFile(Path.Combine(folder, "a.log"), "log");
                  // LogFilePath is static, so each test that relies on it sets it first.
                  LogArchive.LogFilePath = folder;

                  LogArchive.RenameLogFolder();

                  // A matching name is "LiMa.20260105_093012": the old name, a dot, then the date
                  // and time. Single also proves that the old folder no longer exists.
                  Assert.Matches(@"^LiMa\.\d{8}_\d{6}$", Path.GetFileName(Directory.GetDirectories(logs).Single()));
            }

            [Fact]
            public void GetAllLogFoldersAndArchiveZipsTheSetupFoldersInTheBackground()
            {
                  WriteFile(Path.Combine(logs, "LiMa", "a.log"), "log");
                  WriteFile(Path.Combine(logs, "SETUP1_a", "one.log"), "one");
                  WriteFile(Path.Combine(logs, "SETUP2_b", "two.log"), "two");
                  WriteFile(Path.Combine(logs, "Other", "other.log"), "other");
                  LogArchive.LogFilePath = Path.Combine(logs, "LiMa");

                  // The SETUP folders are zipped after this call returns, so the test polls until
                  // both are gone, checking every 50 ms for up to 10 s.
                  LogArchive.GetAllLogFoldersAndArchive();

                  DateTime deadline = DateTime.Now.AddSeconds(10);
                  while ((Directory.Exists(Path.Combine(logs, "SETUP1_a")) || Directory.Exists(Path.Combine(logs, "SETUP2_b"))) && DateTime.Now < deadline)
                  {
                        Thread.Sleep(50);
                  }
                  // Only folders whose names start with SETUP get a zip. Other stays, and LiMa is
                  // neither zipped nor renamed.
                  Assert.Equal(new[] { "one.log" }, Entries(Path.Combine(logs, "BACKUP", "BACKUP_SETUP1_a.zip")).Where(name => name.EndsWith(".log")));
                  Assert.Equal(new[] { "two.log" }, Entries(Path.Combine(logs, "BACKUP", "BACKUP_SETUP2_b.zip")).Where(name => name.EndsWith(".log")));
                  Assert.Equal(new[] { "BACKUP", "LiMa", "Other" }, Directory.GetDirectories(logs).Select(Path.GetFileName).OrderBy(name => name));
                  // The static path is left pointing at the LiMa folder.
                  Assert.Equal(Path.Combine(logs, "LiMa"), LogArchive.LogFilePath);
            }
      }
}
