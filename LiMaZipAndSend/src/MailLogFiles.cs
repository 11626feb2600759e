/*
 * Builds a support mail holding the zipped logs and opens it as an unsent draft in the user's mail
 * client instead of sending it. PackAndSendLogs requires a registered default mail client, and
 * either an internal sender or error reporting switched on in the registry. It then copies the log
 * folder to temp, zips the copy together with the license files through LogArchive, and saves the
 * message as an .eml that the shell opens. Recipients are a fixed support address, or a
 * comma-separated registry list when the sender is not internal. Any failure makes PackAndSendLogs
 * return false.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Mail;

namespace LiMaZipAndSend
{
      public static class MailLogFiles
      {
            const string DefaultMailClient = @"SOFTWARE\Clients\Mail";
            const string ENABLE_ERROR_REPORTING = "EnableErrorReporting";
            const string EMAIL_ERROR_REPORT_TO = "address";
            const string internalDefaultEmailAddress = "support@vendor.example";
            const string externalDefaultEmailAddress = "support@vendor.example";
            const string setupFolder = "LiMa";

            public static bool CanSendMailInternally
            {
                  get
                  {
                        // The sender counts as internal when the directory display name contains a
                        // fixed group tag, compared through ToUpperInvariant, or when the sender's
                        // mail host is the vendor domain. EmailFrom queries the directory on each
                        // read.
                        return (EmailFrom.DisplayName.ToUpperInvariant().Contains("BELNETRO/ETA") || EmailFrom.Host.Equals("vendor.example", StringComparison.OrdinalIgnoreCase));
                  }
            }

            private static string GetLiMaRegistryValue(string name, string defaultValue)
            {
                  // OpenSubKey returns null for a missing key, and GetValue then throws
                  // NullReferenceException; a value of another type throws on the cast, so callers
                  // run this inside a try.
                  return (string)Registry.LocalMachine.OpenSubKey(@"Software\LiMa", false).GetValue(name, defaultValue);
            }

            private static string GetDefaultMailClient()
            {
                  // A missing Clients\Mail key counts as no default mail client.
                  object val = Registry.LocalMachine.OpenSubKey(DefaultMailClient)?.GetValue("");

                  if (val != null)
                  {
                        return (string)val;
                  }

                  return "";
            }

            public static bool CanSendMailExternally
            {
                  get
                  {
                        try
                        {
                              // Only the value yes, in any case, enables reporting. A missing
                              // value gives no, and a missing key or non-string value gives false
                              // through the catch.
                              return GetLiMaRegistryValue(ENABLE_ERROR_REPORTING, "no").ToLower() == "yes";
                        }
                        catch (Exception)
                        {
                              return false;
                        }
                  }
            }

            public static bool IsDefaultMailClientRegistered
            {
                  get
                  {
                        return GetDefaultMailClient() != "";
                  }
            }

            public static bool PackAndSendLogs(string productVersion)
            {
                  // Without a registered default mail client there is nothing to open the .eml, so
                  // nothing is copied or zipped.
                  if (!IsDefaultMailClientRegistered)
                  {
                        return false;
                  }
                  if (!CanSendMailInternally && !CanSendMailExternally)
                  {
                        return false;
                  }

                  try
                  {
                        // Works on a temp copy because Archive deletes the folder it zips. An
                        // empty string comes back when the log folder is missing, has no top-level
                        // files, or could not be copied.
                        string logPath = CopyLogFolder();

                        var files = LogArchive.ArchiveLiMaStorageData();
                        // For an empty path this returns an empty list and leaves LogFilePath
                        // unset on this thread; AddFileToZip then cannot find a parent folder, and
                        // the outer catch returns false.
                        var logFiles = LogArchive.ArchiveLogFiles(logPath);
                        List<string> tempFinalList = new List<string>();
                        tempFinalList.AddRange(files);
                        // License files go first, so they enter the zip before the size limit
                        // starts skipping logs; the logs follow, newest first.
                        tempFinalList.AddRange(logFiles);

                        // The copy lives in the temp folder, so the zip is written as
                        // <temp>\BACKUP\BACKUP_<copy name>.zip, and the copy is then deleted.
                        string archiveFile = LogArchive.Archive(tempFinalList, logPath);

                        MailAddress toAddress = EmailTo;
                        MailAddress emailFrom = EmailFrom;

                        MailMessage msg = null;
                        try
                        {
                              msg = new MailMessage(emailFrom, toAddress);
                              // External senders get the registry list in place of the fixed
                              // support address; an empty list keeps the fixed address.
                              if (!CanSendMailInternally && EmailToCollection.Count > 0)
                              {
                                    msg.To.Remove(toAddress);
                                    foreach (MailAddress address in EmailToCollection)
                                    {
                                          msg.To.Add(address);
                                    }
                              }

                        }
                        catch (Exception)
                        {
                              // If building the message or the recipient list throws, the mail is
                              // addressed from the user to the user, so a draft still opens and
                              // recipients can be typed in. A second failure returns false.
                              try
                              {
                                    msg = new MailMessage(emailFrom, emailFrom);
                              }
                              catch (Exception)
                              {
                                    return false;
                              }
                        }

                        msg.Subject = string.Format(CultureInfo.InvariantCulture, "LiMa V{0} - failed", productVersion);

                        string mailBody = string.Empty;

                        FileInfo fileInfo = new FileInfo(archiveFile);
                        // 15728640 is 15 × 1024 × 1024 bytes. A larger archive is not attached,
                        // and its path goes into the body instead.
                        if (fileInfo.Length > 15728640)
                        {
                              mailBody = string.Format(CultureInfo.InvariantCulture, "<br><br>Note: Log size is more than 15MB. Please find out a way to send the archive '{0}' for support.", archiveFile);
                        }
                        else
                        {
                              msg.Attachments.Add(new Attachment(archiveFile));
                        }

                        // HTML is needed so that the <br> breaks in the size note and in the
                        // template render.
                        msg.IsBodyHtml = true;
                        //create the body
                        msg.Body = string.Format(CultureInfo.InvariantCulture, "<span style='font-size: 12pt;'>DORSAVEL License Management / LiMa failed, please see details below and attached.<br>LiMa Version: {0} <br>{1} <br><br><br>This is an autogenerated email, please do not change any content above.<br>Please add your additional comments below if needed.</span>", productVersion, mailBody);

                        // GetTempFileName creates an empty .tmp file; the .eml is a second file
                        // whose name extends that one.
                        var emlFilePath = Path.GetTempFileName() + ".eml";
                        // SaveEmail writes the draft and strips the From and X-Sender header
                        // lines, leaving the mail client to fill in the sender.
                        msg.SaveEmail(emlFilePath);
                        // Disposing releases the attachment and its stream on the zip before the
                        // mail client opens the draft.
                        msg.Dispose();
                        // Starting a file path runs the shell's handler for .eml, which shows the
                        // message as a draft because of its X-Unsent line.
                        Process.Start(emlFilePath);
                  }
                  catch
                  {
                        // Any failure, such as a missing FlexNet folder or a failed zip, returns
                        // false with nothing shown to the user.
                        return false;
                  }
                  return true;
            }

            private static MailAddress EmailFrom
            {
                  get
                  {
                        string upn;
                        string displayName;

                        try
                        {
                              // UserPrincipal.Current looks up the signed-in user in the directory
                              // and throws when none can be reached; the catch then uses
                              // placeholders for both the address and the name.
                              upn = UserPrincipal.Current.EmailAddress;
                              if (string.IsNullOrEmpty(upn))
                              {
                                    upn = "unknown@e-mail.com";
                              }

                              displayName = UserPrincipal.Current.DisplayName;
                              if (string.IsNullOrEmpty(displayName))
                              {
                                    displayName = "unknown";
                              }
                        }
                        catch
                        {
                              upn = "unknown@e-mail.com";
                              displayName = "unknown";
                        }

                        // MailAddress throws on a malformed directory address; the try blocks in
                        // PackAndSendLogs catch that.
                        return new MailAddress(upn, displayName);
                  }
            }

            /// <summary>
            /// Fixed support address, used as the default recipient.
            /// </summary>
            private static MailAddress EmailTo => new MailAddress(externalDefaultEmailAddress);


            private static MailAddressCollection EmailToCollection
            {
                  get
                  {
                        MailAddressCollection addressCollection = new MailAddressCollection();
                        string[] otherAddresses = null;
                        // When the registry value is missing, the default none becomes one entry
                        // that fails MailAddress parsing and is skipped, so the fixed support
                        // address is used instead.
                        string customAddresses = GetLiMaRegistryValue(EMAIL_ERROR_REPORT_TO, "none");
                        if (!string.IsNullOrEmpty(customAddresses))
                        {
                              char[] splitter = { ',' };
                              // Entries are split on commas with empty entries dropped, so a,,b
                              // gives two entries.
                              otherAddresses = customAddresses.Split(splitter, StringSplitOptions.RemoveEmptyEntries);
                              if(otherAddresses.Length != 0)
                              {
                                    foreach (var address in otherAddresses)
                                    {
                                          try
                                          {
                                                // Each address that fails to parse is skipped on its
                                                // own, so one bad entry does not drop the others.
                                                addressCollection.Add(new MailAddress(address));
                                          }
                                          catch
                                          {

                                          }
                                    }
                              }
                              // Reached only for a non-empty value; an empty registry string
                              // returns an empty collection, which keeps the default recipient.
                              if (addressCollection.Count == 0)
                              {
                                    addressCollection.Add(new MailAddress(externalDefaultEmailAddress));
                              }
                        }
                        return addressCollection;
                  }
            }

            private static string GetLogFilePath()
            {
                  RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\DORSAVEL\General", false);
                  string valueName = "DefaultLogPathName";
                  // A missing key makes this line throw, and CopyLogFolder turns that into an
                  // empty path.
                  string defaultLogPathName = (string)key.GetValue(valueName, "");

                  if (defaultLogPathName.Length > 0)
                  {
                        // The product subfolder goes under the configured folder; without a
                        // configured value, a fixed folder on drive C is used.
                        return Path.Combine(defaultLogPathName, MailLogFiles.setupFolder);
                  }
                  else
                  {
                        return @"C:\DORSAVEL\LogFiles\" + MailLogFiles.setupFolder;
                  }
            }

            /// <summary>
            /// Copies the log files from the log file path to temp folder.
            /// </summary>
            /// <returns></returns>
            private static string CopyLogFolder()
            {
                  try
                  {
                        string logFilePath = GetLogFilePath();

                        DirectoryInfo logFilePathInfo = new DirectoryInfo(logFilePath);
                        string copiedLogFilePath = string.Empty;

                        // Only files directly in the folder count here; a folder whose files all
                        // sit in subfolders is not copied, and the result is empty.
                        if (logFilePathInfo.Exists && logFilePathInfo.EnumerateFiles().Any())
                        {
                              string newSetupFolderName = Path.Combine(Path.GetTempPath(), "LiMa." + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
                              // Path.Combine returns its second argument when that is rooted, so
                              // the copy goes into the temp folder, and the parent path has no
                              // effect.
                              copiedLogFilePath = Path.Combine(logFilePathInfo.Parent.FullName, newSetupFolderName);
                              // A copy made within the same second would share this name; it is
                              // removed so that stale files are not zipped.
                              if (Directory.Exists(newSetupFolderName))
                              {
                                    Directory.Delete(copiedLogFilePath, true);   //report may exist, so delete it(all the files and folders in directory)
                              }
                              Directory.CreateDirectory(copiedLogFilePath);   //ceate new folder

                              foreach (string sourceFilePath in Directory.GetFiles(logFilePath, "*.*", SearchOption.AllDirectories))
                              {
                                    // Replacing the source root with the copy root keeps each
                                    // file's relative subfolder; for example, <log>\sub\a.txt
                                    // becomes <copy>\sub\a.txt.
                                    string targetFilePath = sourceFilePath.Replace(logFilePath, copiedLogFilePath);
                                    // Creates each subfolder before copying into it; a folder that
                                    // already exists is not an error.
                                    Directory.CreateDirectory(Path.GetDirectoryName(targetFilePath));
                                    File.Copy(sourceFilePath, targetFilePath, true);
                              }
                        }
                        // Empty when the log folder was missing or had no top-level files.
                        return copiedLogFilePath;
                  }
                  catch (Exception)
                  {

                  }
                  return string.Empty;
            }
      }
}
