/*
 * Static file-system helpers for the updater: they copy a directory tree and delete files, both
 * filtered by wildcard masks, grant an account a file access rule, and turn escaped line breaks
 * into real ones. CopyDir and DeleteFiles use the same filter rule. FileMaskToRegEx turns each
 * mask into an anchored, case-insensitive regex that is matched against the bare file or folder
 * name, and FilterType decides whether a match keeps or drops the item. DeleteFiles collects its
 * candidates as FileList records so they can be ordered by age before any are removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;

namespace GridBot2Update
{
    public static class Helper
    {
        /// <summary>
        /// Replaces each two-character sequence of a backslash and n, as stored in resource text,
        /// with the platform newline; a null Val throws.
        /// </summary>
        public static string LineBrakeFix(string Val)
        {
            return Val.Replace("\\n",Environment.NewLine);
        }

        /// <summary>
        /// Recursively copies FromDir into ToDir, creating ToDir and each copied subfolder as
        /// needed. The file masks and file filter type are passed down unchanged to every level, so
        /// they apply to files in all subfolders. The folder masks decide which subfolders are
        /// entered at all.
        /// </summary>
        public static void CopyDir(string FromDir, string ToDir, string[] FileFilterMask = null, FilterType FileFilterType = FilterType.Exclude, string[] FolderFilterMask = null, FilterType FolderFilterType = FilterType.Exclude, bool Overwrite = true)
        {
            Directory.CreateDirectory(ToDir);

            foreach (string s in Directory.GetFiles(FromDir))
            {
                bool NeedToCopy = true;
                // With Exclude every file starts as copied and any matching mask drops it. With
                // Include every file starts as skipped and the first matching mask keeps it. A
                // null mask therefore copies all files under Exclude and none under Include.
                if (FileFilterType == FilterType.Exclude)
                    NeedToCopy = true;
                if (FileFilterType == FilterType.Include)
                    NeedToCopy = false;

                if (FileFilterMask != null)
                {
                    foreach (string s1 in FileFilterMask)
                    {
                        Regex reg = new Regex(FileMaskToRegEx(s1), RegexOptions.IgnoreCase);
                        if (reg.IsMatch(Path.GetFileName(s)))
                        {
                            if (FileFilterType == FilterType.Exclude)
                                NeedToCopy = false;
                            if (FileFilterType == FilterType.Include)
                            {
                                NeedToCopy = true;
                                break;
                            }
                        }
                    }
                }

                if (NeedToCopy)  // Copy this file.
                {
                    string destFile = (ToDir + "\\" + Path.GetFileName(s));
                    // With Overwrite false, File.Copy throws if the destination exists, and the
                    // exception leaves the whole recursive copy.
                    File.Copy(s, destFile, Overwrite);
                }
            }

            foreach (string s in Directory.GetDirectories(FromDir))
            {
                bool NeedToCopy = true;
                // Same keep-or-drop rule as for files, applied to the folder's own name. For
                // example, the mask "*backup*" under Exclude skips a folder named Backup because
                // matching ignores case.
                if (FolderFilterType == FilterType.Exclude)
                    NeedToCopy = true;
                if (FolderFilterType == FilterType.Include)
                    NeedToCopy = false;

                if (FolderFilterMask != null)
                {
                    foreach (string s1 in FolderFilterMask)
                    {
                        Regex reg = new Regex(FileMaskToRegEx(s1), RegexOptions.IgnoreCase);
                        if (reg.IsMatch(Path.GetFileName(s)))
                        {
                            if (FolderFilterType == FilterType.Exclude)
                                NeedToCopy = false;
                            if (FolderFilterType == FilterType.Include)
                            {
                                NeedToCopy = true;
                                break;
                            }
                        }
                    }
                }

                if (NeedToCopy)
                    CopyDir(s, ToDir + "\\" + Path.GetFileName(s), FileFilterMask, FileFilterType,FolderFilterMask, FolderFilterType, Overwrite);
            }
        }

        /// <summary>
        /// Grants the current Windows user a full-control Allow rule on FileName and reports
        /// success. Any exception, such as a missing file or denied access, is swallowed and yields
        /// false.
        /// </summary>
        public static bool RequestPrevilegeToUpdateFiles(string FileName)
        {
            bool Result = false;

            try
            {
                string sUser = WindowsIdentity.GetCurrent().Name;

                // Set permissions
                AddFileSecurity(FileName, sUser, FileSystemRights.FullControl, AccessControlType.Allow);

                Result = true;
            }
            catch (Exception) { }

            return Result;
        }

        /// <summary>
        /// Reads the file's access control list, appends one rule and writes the list back;
        /// exceptions are left to the caller.
        /// </summary>
        public static void AddFileSecurity(string fileName, string account,
          FileSystemRights rights, AccessControlType controlType)
        {
            // Get a FileSecurity object that represents the
            // current security settings.
            FileSecurity fSecurity = File.GetAccessControl(fileName);

            // Add the FileSystemAccessRule to the security settings. 
            fSecurity.AddAccessRule(new FileSystemAccessRule(account, rights, controlType));

            // Set the new access settings.
            File.SetAccessControl(fileName, fSecurity);
        }

        /// <summary>
        /// Deletes files directly in Folder, not in its subfolders, that pass the mask filter and
        /// are more than DayElder days old, sparing the KeepYounger youngest of them. Returns how
        /// many deletions succeeded, or 0 for a missing folder. With DayElder 0 and KeepYounger -1,
        /// every matching file with any positive age is deleted.
        /// </summary>
        public static int DeleteFiles(string Folder, string[] FileFilterMask = null, FilterType FileFilterType = FilterType.Exclude, int DayElder = 0, int KeepYounger = -1)
        {
            if(!Directory.Exists(Folder))
                return 0;

            DateTime CurrentDate = DateTime.Now;
            int DeleteCount = 0;
                        
            string[] Files = Directory.GetFiles(Folder);

            List<FileList> SortedFiles = new List<FileList>();

            foreach (string s in Files)
            {
                bool NeedToDelete = true;
                // Same keep-or-drop rule as CopyDir: under Include, only files matching some mask
                // become candidates for deletion.
                if (FileFilterType == FilterType.Exclude)
                    NeedToDelete = true;
                if (FileFilterType == FilterType.Include)
                    NeedToDelete = false;

                if (FileFilterMask != null)
                {
                    foreach (string s1 in FileFilterMask)
                    {
                        Regex reg = new Regex(FileMaskToRegEx(s1), RegexOptions.IgnoreCase);
                        if (reg.IsMatch(Path.GetFileName(s)))
                        {
                            if (FileFilterType == FilterType.Exclude)
                                NeedToDelete = false;
                            if (FileFilterType == FilterType.Include)
                            {
                                NeedToDelete = true;
                                break;
                            }
                        }
                    }
                }

                if (NeedToDelete)
                {
                    DateTime LastWrite = File.GetLastWriteTime(s);
                    // Age in fractional days. For example, a file written 36 hours ago has DaysAge
                    // 1.5, so it passes DayElder 1 but not DayElder 2.
                    double DaysAge = (CurrentDate - LastWrite).TotalDays;

                    if (DaysAge > DayElder)
                        SortedFiles.Add(new FileList { FileName = s, LastWrite = LastWrite, DaysAge = DaysAge });
                }
            }

            // Ascending age puts the newest candidates first, so the keep counter below spares the
            // youngest. With KeepYounger 2 and candidates aged 1, 3 and 5 days, only the 5-day
            // file is deleted.
            List<FileList> OrderedFiles = SortedFiles.OrderBy(x => x.DaysAge).ToList();

            if (OrderedFiles != null)
            {
                int NeedToKeepFileCount = 0;
                foreach (FileList f in OrderedFiles)
                {
                    if (NeedToKeepFileCount < KeepYounger)  // сохраняем x последних файлов
                    {
                        NeedToKeepFileCount++;
                        continue;
                    }

                    // A file that cannot be deleted is skipped silently and not counted.
                    try
                    {
                        File.Delete(f.FileName);
                        DeleteCount++;
                    }
                    catch (Exception) {}
                }
            }

            return DeleteCount;
        }

        /// <summary>
        /// Builds an anchored pattern so the whole name must match: '?' becomes one arbitrary
        /// character, '*' becomes any run of characters, and every other character is escaped
        /// literally. For example, "*.db" becomes ^.*\.db$, which matches data.db but not data.dbx.
        /// </summary>
        public static string FileMaskToRegEx(string FileMask)
        {
            string result = "^";

            foreach (char c in FileMask)
            {
                switch (c)
                {
                    case '.': result += "\\."; break;
                    case '?': result += "."; break;
                    case '*': result += ".*"; break;
                    default: result += Regex.Escape(c.ToString()); break;
                }
            }

            return result + "$";
        }
    }

    /// <summary>
    /// Chooses whether a mask match removes an item from the operation (Exclude) or is required for
    /// it (Include).
    /// </summary>
    public enum FilterType
    {
        Exclude,
        Include
    }

    /// <summary>
    /// One deletion candidate in DeleteFiles: its full path, its last write time and its age in
    /// days at the time of the scan.
    /// </summary>
    public class FileList
    {
        public string FileName;
        public DateTime LastWrite;
        public double DaysAge;
    }
}
