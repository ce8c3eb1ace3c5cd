using System;
using System.Diagnostics;
using System.IO;
using Ionic.Zip;

namespace appupdatercore.utility
{
    /// <summary>
    /// Static helpers for deleting, symbolic-link checks and unzipping. Deletes are logged rather
    /// than thrown, and Unzip reports failure by returning false.
    /// </summary>
    public class FileSystemHelper
    {
        /// <summary>
        /// Deletes a folder given the path (if it exists).
        /// </summary>
        /// <param name="path"></param>
        public static void DeleteFolder(string path)
        {
            // Any failure, including a path that does not exist, is logged and swallowed, so a
            // caller cannot tell from this call whether the folder is gone.
            try
            {
                DirectoryInfo d = new DirectoryInfo(path);

                foreach (FileInfo fi in d.GetFiles())
                {
                    // File.Delete throws on a read-only file, so the flag is cleared first.
                    fi.IsReadOnly = false;

                    DeleteFile(fi.FullName);
                }

                foreach (DirectoryInfo di in d.GetDirectories())
                {
                    // A linked folder is removed with this one, never followed.
                    if (!IsSymLink(di))
                    {
                        DeleteFolder(di.FullName);
                    }
                }

                // The recursive delete removes whatever the loops above left behind, such as
                // linked subfolders.
                Directory.Delete(path, true);
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Directory = " + path + "\r\n" + e);
            }
        }
        /// <summary>
        /// Deletes the file when the path is given (if it exists).
        /// </summary>
        /// <param name="path"></param>
        public static void DeleteFile(string path)
        {
            try
            {
                // A missing file makes GetAttributes throw, and the catch below logs it as an
                // error.
                FileAttributes attributes = File.GetAttributes(path);

                if ((attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
                {
                    Logger.Instance.Error("Reparse Point Detected !!!! File = " + path);
                    attributes &= ~FileAttributes.ReparsePoint;
                    File.SetAttributes(path, attributes);
                }

                File.Delete(path);
            }
            catch (Exception e)
            {
                Logger.Instance.Error("File = " + path + "\r\n" + e);
            }
        }

        /// <summary>
        /// Returns the command needed to invoke the Windows Update screen, from Control Panel.
        /// </summary>
        /// <returns></returns>
        public static ProcessStartInfo GetWindowsUpdateCommand()
        {
            // Use either the old or the new.
            string path = Environment.SystemDirectory + "\\wuauclt.exe";
            string args = "/ShowWindowsUpdate";
            // A major file version below 7 selects the older updater, which takes no arguments.
            // GetVersionInfo throws when wuauclt.exe is absent, and that is not caught here.
            if (FileVersionInfo.GetVersionInfo(path).FileMajorPart < 7)
            {
                path = Environment.SystemDirectory + "\\wupdmgr.exe";
                args = "";
            }

            return new ProcessStartInfo(path, args);
        }

        /// <summary>
        /// Returns "true" if any file or directory all the way up to the specified root directory contains a symbolic link.
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public static bool DoesPathContainSymLink(FileInfo file)
        {
            return DoesPathContainSymLink(file, null);
        }

        /// <summary>
        /// Returns "true" if any file or directory all the way up to the specified root directory contains a symbolic link.
        /// </summary>
        /// <param name="file"></param>
        /// <param name="until"></param>
        /// <returns></returns>
        public static bool DoesPathContainSymLink(FileInfo file, DirectoryInfo until)
        {
            if (IsSymLink(file))
            {
                return true;
            }
            
            // The file itself is checked first, then its folder chain. until only stops the folder
            // walk and is never compared with the file.
            return DoesPathContainSymLink(file.Directory, until);
        }

        /// <summary>
        /// Returns "true" if any file or directory all the way up to the specified root directory contains a symbolic link.
        /// </summary>
        /// <param name="dir"></param>
        /// <returns></returns>
        public static bool DoesPathContainSymLink(DirectoryInfo dir)
        {
            return DoesPathContainSymLink(dir, null);
        }

        /// <summary>
        /// Returns "true" if any file or directory all the way up to the specified root directory contains a symbolic link.
        /// </summary>
        /// <param name="dir"></param>
        /// <param name="until"></param>
        /// <returns></returns>
        public static bool DoesPathContainSymLink(DirectoryInfo dir, DirectoryInfo until)
        {
            // Walks up to the drive root. until is excluded from the check and ends the walk,
            // compared case-insensitively on full path. FullName keeps a trailing separator when
            // one was given, so C:\a\ does not match C:\a, and such an until lets the walk run to
            // the root.
            for (; dir != null; dir = dir.Parent)
            {
                if ((until != null) && (until.FullName.ToLowerInvariant() == dir.FullName.ToLowerInvariant()))
                {
                    break;
                }
                
                if (IsSymLink(dir))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns "true" if the file is a symbolic link.
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public static bool IsSymLink(FileInfo file)
        {
            // Any reparse point counts, so junctions return true as well as symbolic links.
            return ((file.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint);
        }

        /// <summary>
        /// Returns "true" if the directory is a symbolic link.
        /// </summary>
        /// <param name="dir"></param>
        /// <returns></returns>
        public static bool IsSymLink(DirectoryInfo dir)
        {
            return ((dir.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint);
        }

        /// <summary>
        /// Expands a .zip file to a given location.  Runs silently if no errors occur.
        /// </summary>
        /// <param name="zipFilename"></param>
        /// <param name="unzipFolder"></param>
        /// <returns></returns>
        public static bool Unzip(string zipFilename, string unzipFolder)
        {
            try
            {
                using (var zip = ZipFile.Read(zipFilename))
                {
                    // Every entry stays inside the unzip folder.
                    foreach (ZipEntry entry in zip)
                    {
                        // All entries are checked before anything is extracted, so a rejected
                        // archive writes nothing. Any ".." segment is refused, so "a/../b.txt"
                        // fails even though it would resolve inside the folder.
                        if (Path.IsPathRooted(entry.FileName) || Array.IndexOf(entry.FileName.Split('/', '\\'), "..") >= 0)
                        {
                            throw new IOException("Zip entry outside the unzip folder: " + entry.FileName);
                        }
                    }
                    zip.ExtractAll(unzipFolder, ExtractExistingFileAction.OverwriteSilently);

                    // Callers read an entry back as unzipFolder\name; where that is another file than the one extracted (Mono), copy it there.
                    foreach (ZipEntry entry in zip)
                    {
                        string extracted = Path.Combine(unzipFolder, entry.FileName);
                        string read = unzipFolder + "\\" + entry.FileName;
                        // Directory entries have nothing to copy.
                        if (!entry.IsDirectory && Path.GetFullPath(extracted) != Path.GetFullPath(read))
                        {
                            File.Copy(extracted, read, true);
                        }
                    }
                }

                return true;
            }
            catch (Exception ee)
            {
                // Failure is logged at Info level and reported only through the false result.
                Logger.Instance.Info("Unzip failure zip=" + zipFilename + ", unzip=" + unzipFolder + ", " + ee);
            }

            return false;
        }
    }
}
