/*
 * Collects log files and license data files and packs them into a zip named BACKUP_<folder>.zip.
 * Log files are ordered newest first by the timestamp in their names. ArchiveLogFiles(string) must
 * run first for a folder, because it sets LogFilePath, and AddFileToZip reads that path's parent
 * to place the BACKUP folder. Archive then zips the files and deletes the source folder.
 * GetAllLogFoldersAndArchive hands sibling SETUP folders to one background thread, which repeats
 * that sequence for each folder with its own per-thread state. Most entry points swallow
 * exceptions, but Archive rethrows after removing a zip it created itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Threading;

namespace LiMaZipAndSend
{
      /// <summary>
      /// Static helper that collects log and license files and packs them into one zip under a
      /// BACKUP folder beside the log folder. All state is static and kept per thread, so each
      /// thread handles one log folder at a time.
      /// </summary>
      public class LogArchive
      {
            /// <summary>
            /// Full path of the zip being written on this thread; AddFileToZip sets it before
            /// opening the package.
            /// </summary>
            [ThreadStatic] static string zipFileName = string.Empty;
            /// <summary>
            /// True when the zip was already on disk before AddFileToZip opened it, so a failed
            /// append never deletes an earlier archive.
            /// </summary>
            [ThreadStatic] static bool zipExisted = false;
            /// <summary>
            /// Built by the LogFilePath setter; AddFileToZip, RenameLogFolder and
            /// GetAllLogFoldersAndArchive all read its parent, so the path must be set first on the
            /// same thread.
            /// </summary>
            [ThreadStatic] static DirectoryInfo logFilePathInfo = null;
            [ThreadStatic] static string logFilePath = string.Empty;
            const string BACKUP = "BACKUP";
            const long BUFFER_SIZE = 5000;
            /// <summary>
            /// 4194304 is 4 × 1024 × 1024. It is checked before each file is added, so the zip can
            /// pass it by one file: at 4,000,000 bytes a 1 MB file is still added, and every later
            /// file is skipped.
            /// </summary>
            static int MailSizeInBytes = 4194304; //4MB in bytes
            public static string LogFilePath
            {
                  get { return logFilePath; }
                  set
                  {
                        if (string.IsNullOrEmpty(value))
                        {
                              throw new ArgumentException("Log File Path cannot be null or empty.");
                        }
                        // Compared ignoring case, so setting C:\Logs and then c:\logs keeps the
                        // old string and the old DirectoryInfo.
                        if (!string.Equals(logFilePath, value, StringComparison.OrdinalIgnoreCase))
                        {
                              logFilePath = value;
                              logFilePathInfo = new DirectoryInfo(logFilePath);
                        }
                  }
            }

            /// <summary>
            /// Starts one new thread for the whole folder list and returns at once. The Thread
            /// constructor binds to the ArchiveLogFiles(object) overload as its parameterized
            /// start, and the array arrives as that object.
            /// </summary>
            public static void ArchiveOldLogFilesAsync(string[] archiveFolders)
            {
                  try
                  {
                        Thread t = new Thread(ArchiveLogFiles);
                        t.Start(archiveFolders);
                  }
                  catch (Exception)
                  {

                  }
            }

            static void ArchieveLogFilesThreadEntryPoint(object logPath)
            {
                  try
                  {
                        LogArchive.ArchiveLogFiles(logPath as string);
                  }
                  catch
                  {

                  }
            }

            static void ArchiveLogFiles(object archiveFolders)
            {
                  try
                  {
                        string[] folders = archiveFolders as string[];
                        // Folders are processed one after another on this thread; the single catch
                        // means the first failing folder ends the loop, and later folders are left
                        // as they are.
                        foreach (string folder in folders)
                        {
                              // ArchiveLogFiles(string) sets this thread's LogFilePath before
                              // Archive zips the folder and deletes it.
                              LogArchive.Archive(LogArchive.ArchiveLogFiles(folder), folder);
                        }
                  }
                  catch (Exception)
                  {

                  }
            }

            /// <summary>
            /// Returns four fixed license data paths from the machine-wide and per-user application
            /// data folders, plus every .lic file at the top of a FlexNet subfolder. GetFiles
            /// throws if that subfolder is missing.
            /// </summary>
            public static List<string> ArchiveLiMaStorageData()
            {
                  List<string> files = new List<string>();
                  string licServers = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DORSAVEL");
                  files.Add(Path.Combine(licServers, "LicensingDataCommon.txt"));
                  files.Add(Path.Combine(licServers, "LicensingRegistryData.xml"));
                  string licUser = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DORSAVEL");
                  files.Add(Path.Combine(licUser, "LicensingDataUser.txt"));
                  files.Add(Path.Combine(licUser, "LicensingRegistryData.xml"));
                  string[] licenseFiles = Directory.GetFiles(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DORSAVEL", "FlexNet"), "*.lic", SearchOption.TopDirectoryOnly);
                  files.AddRange(licenseFiles);
                  return files;
            }

            /// <summary>
            /// Reads a timestamp from names shaped like a_b_yyyyMMdd_HHmmss, for example
            /// x_y_20240131_235900 gives 31 Jan 23:59:00. Any other shape, or a parse failure,
            /// gives now.
            /// </summary>
            private static DateTime GetDate(string sWithPath, DateTime now)
            {
                  try
                  {
                        // A name with exactly three underscores splits into four parts; names with
                        // more or fewer underscores fall through to now.
                        string[] arr = Path.GetFileNameWithoutExtension(sWithPath).Split('_');
                        if (arr.Length == 4)
                        {
                              string date = arr[2];
                              string time = arr[3];
                              string year = date.Substring(0, 4);
                              string month = date.Substring(4, 2);
                              string day = date.Substring(6, 2);
                              string hour = time.Substring(0, 2);
                              string min = time.Substring(2, 2);
                              string sec = time.Substring(4, 2);
                              // yyyy-MM-ddTHH:mm:ss
                              return DateTime.Parse(year + "-" + month + "-" + day + "T" + hour + ":" + min + ":" + sec);
                        }
                        return now;
                  }
                  catch (Exception)
                  {
                        return now;
                  }
            }

            public static List<string> ArchiveLogFiles(string logPath)
            {
                  List<string> filesToZip = new List<string>();
                  if (string.IsNullOrEmpty(logPath))
                  {
                        return filesToZip;
                  }
                  if (!Directory.Exists(logPath))
                  {
                        return filesToZip;
                  }

                  // The per-thread path is set only for an existing folder, which is what
                  // AddFileToZip later relies on.
                  LogArchive.LogFilePath = logPath;

                  // Searches all subfolders and returns full paths. A folder with no files gives
                  // an empty list, and Archive then does nothing.
                  filesToZip = Directory.GetFiles(logPath, "*.*", System.IO.SearchOption.AllDirectories).ToList<string>();

                  // last modified should be on first index
                  DateTime now = DateTime.Now;
                  filesToZip.Sort(delegate (string x, string y)
                  {
                        DateTime xDate = GetDate(x, now);
                        DateTime yDate = GetDate(y, now);
                        // Comparing y to x sorts descending, so the newest stamp comes first. An
                        // undated name gets now and so sorts ahead of every dated one; List.Sort
                        // is not stable, so files with equal dates may come out in any order.
                        return yDate.CompareTo(xDate);
                  });
                  return filesToZip;
            }

            /// <summary>
            /// Deletes logPath after zipping, so it must only receive a throwaway copy. If zipping
            /// fails, a zip that this call created is removed and the exception is rethrown.
            /// </summary>
            public static string Archive(List<string> files, string logPath)
            {
                  string backupFilePath = string.Empty;
                  // Cleared so that the catch below cannot delete a zip named by an earlier call
                  // on this thread.
                  zipFileName = string.Empty;
                  try
                  {
                        // An empty list returns an empty string without creating a zip or deleting
                        // logPath.
                        if (files.Count > 0)
                        {
                              // The zip is named after the last segment of logPath; for example, a
                              // folder ending in SETUP_1 gives BACKUP_SETUP_1.zip.
                              backupFilePath = AddFileToZip(files, Path.GetFileName(logPath));

                              try
                              {
                                    // Delete failures are ignored, so a locked file leaves the
                                    // folder behind while the zip path is still returned.
                                    if (Directory.Exists(logPath))
                                    {
                                          Directory.Delete(logPath, true);
                                    }
                              }
                              catch (Exception)
                              {
                              }
                        }
                  }
                  catch
                  {
                        //make sure that there is no broken zip exist
                        if (!zipExisted && File.Exists(zipFileName))
                        {
                              // zipFileName is still empty if the failure came before AddFileToZip
                              // named it, and File.Exists is false for that.
                              File.Delete(zipFileName);
                        }
                        // Rethrows the ArgumentException that AddFileToZip wraps its failures in.
                        throw;
                  }
                  return backupFilePath;
            }

            private static string AddFileToZip(List<string> filesToAdd, string newSetupFolderName)
            {
                  try
                  {
                        // This is the log folder's parent, so BACKUP is created beside the log
                        // folder rather than inside it.
                        string rootPath = logFilePathInfo.Parent.FullName;
                        if (!string.IsNullOrEmpty(rootPath))
                        {
                              rootPath = Path.Combine(rootPath, BACKUP);  // try to create BACKUP folder
                              if (!Directory.Exists(rootPath))
                              {
                                    Directory.CreateDirectory(rootPath);
                              }
                              // if extension not given, MS changes the name of file
                              zipFileName = Path.Combine(rootPath, BACKUP + "_" + newSetupFolderName + ".zip");
                              // Recorded before Package.Open, because opening with OpenOrCreate
                              // makes the file exist.
                              zipExisted = File.Exists(zipFileName);
                        }
                        else
                        {
                              throw new ArgumentException(string.Format("Can't get root directory for {0}", rootPath));
                        }

                        // OpenOrCreate appends parts to an existing zip of the same name rather
                        // than replacing it.
                        using (Package zip = Package.Open(zipFileName, System.IO.FileMode.OpenOrCreate))
                        {
                              // Files are added in list order, so the earliest entries are kept
                              // once the size limit is reached. Files after that point are skipped
                              // without any error.
                              foreach (string fileToAdd in filesToAdd)
                              {
                                    // The length is re-read from disk for each file; the package
                                    // is flushed after each part so that it is up to date.
                                    FileInfo info = new FileInfo(zipFileName);
                                    //MS unzip app has limitation that, if zip is more than 4 MB, does not save files into correct folder.
                                    if (info.Length < MailSizeInBytes)
                                    {
                                          // Part names use only the file name with spaces turned
                                          // into underscores, so "my log.txt" becomes /my_log.txt,
                                          // and same-named files from different subfolders collide
                                          // here.
                                          Uri uri = PackUriHelper.CreatePartUri(new Uri("/" + Path.GetFileName(fileToAdd).Replace(" ", "_"), UriKind.Relative));

                                          int i = 0;
                                          bool uriPathExist = zip.PartExists(uri);
                                          while (uriPathExist)
                                          {
                                                // Each suffix builds on the previous candidate: if
                                                // /a.txt and /a.txt_0 both exist, the next try is
                                                // /a.txt_0_1, not /a.txt_1.
                                                uri = new Uri(uri.ToString() + "_" + i.ToString(), UriKind.Relative);
                                                uriPathExist = zip.PartExists(uri);
                                                i++;
                                          }

                                          // Parts get an empty content type and maximum
                                          // compression.
                                          PackagePart packagePart = zip.CreatePart(uri, "", CompressionOption.Maximum);

                                          using (FileStream fileStream = new FileStream(fileToAdd, FileMode.Open, FileAccess.Read))
                                          {
                                                using (Stream dest = packagePart.GetStream())
                                                {
                                                      CopyStream(fileStream, dest);
                                                }
                                          }
                                          zip.Flush();
                                    }
                              }
                        }
                        return zipFileName;
                  }
                  catch (Exception e)
                  {
                        // Any failure, including a missing source file or a locked zip, is
                        // rethrown as an ArgumentException carrying the original exception's text,
                        // which Archive catches to clean up.
                        throw new ArgumentException(string.Format("Can't add files into archive {0}", e));
                  }
            }

            private static void CopyStream(FileStream inputStream, Stream outputStream)
            {
                  // The file is copied in chunks of 5000 bytes.
                  byte[] buffer = new byte[BUFFER_SIZE];
                  int bytesRead;
                  // Read returning 0 marks the end of the file; only bytesRead bytes are written,
                  // so the last partial chunk is not padded.
                  while ((bytesRead = inputStream.Read(buffer, 0, buffer.Length)) != 0)
                  {
                        outputStream.Write(buffer, 0, bytesRead);
                  }
            }

            /// <summary>
            /// Renames the log folder in place when it has files at its top level. A folder holding
            /// only subfolders is left alone, and any error is ignored.
            /// </summary>
            public static void RenameLogFolder()
            {
                  try
                  {
                        if (logFilePathInfo.Exists && logFilePathInfo.EnumerateFiles().Any())
                        {
                              // For a folder named SETUP this gives SETUP.<yyyyMMdd>_<HHmmss> from
                              // the local clock.
                              string newSetupFolderName = Path.GetFileName(LogFilePath) + "." + DateTime.Now.ToString("yyyyMMdd_HHmmss");
                              string newFullPath = Path.Combine(logFilePathInfo.Parent.FullName, newSetupFolderName);
                              Directory.Move(LogFilePath, newFullPath);
                        }
                  }
                  catch (Exception)
                  {

                  }
            }

            public static void GetAllLogFoldersAndArchive()
            {
                  try
                  {
                        if (!logFilePathInfo.Exists)
                        {
                              return;
                        }

                        // Looks among the log folder's siblings for names starting with SETUP that
                        // contain an underscore, such as SETUP_1; the log folder itself is
                        // included if it matches.
                        string[] dirList = Directory.GetDirectories(logFilePathInfo.Parent.FullName, "SETUP*_*");
                        if (dirList.Length > 0)
                        {
                              // Each match is zipped and then deleted on a background thread, so
                              // this returns before any archiving finishes.
                              ArchiveOldLogFilesAsync(dirList);
                        }
                  }
                  catch (Exception)
                  {
                  }
            }
      }
}
