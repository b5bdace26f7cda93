using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Utilities
{
    /// <summary>
    /// For reading file statistics and modifying filenames.
    /// </summary>
    public static class CFile
    {
        #region ---------- Public Methods ----------

        /// <summary>
        /// Backup the file (if present) under a unique name.<br />
        /// Clear the ReadOnly attribute on the original (if present).
        /// </summary>
        /// <param name="path">Path to the original file.</param>
        /// <returns>Path to the new backup file.</returns>
        public static String Backup(String path)
        {
            // Computed before the move so the name cannot collide with an existing backup. When
            // the file is missing, nothing is moved and the returned path does not exist.
            String bak = GetBackupPath(path);

            // beat the read-only flag without data loss
            if (File.Exists(path))
            {
                File.SetAttributes(path, FileAttributes.Normal);
                File.Move(path, bak);
            }

            return bak;
        }

        /// <summary>
        /// Call the action for every file in the folder and its subfolders.
        /// </summary>
        /// <param name="path">Folder to search.</param>
        /// <param name="action">Method accepting a file path as a parameter.</param>
        public static void ForEachFile(String path, ScanFile action)
        {
            // A folder's files are visited before its subfolders, and a missing folder is skipped
            // without error. The action's return value is ignored, so every file is visited.
            if ( Directory.Exists(path) )
                foreach (String sSubfile in Directory.GetFiles(path))
                    action(sSubfile);

            // Folders whose path ends in .svn are not descended into.
            if ( Directory.Exists(path) )
                foreach (String sSubdir in Directory.GetDirectories(path))
                    if (!sSubdir.EndsWith(".svn"))
                        ForEachFile(sSubdir, action);
        }

        /// <summary>
        /// Find every instance of the regex match.
        /// </summary>
        /// <param name="text">Text to search with the pattern.</param>
        /// <param name="regex">Regular expression. The Match is passed to the action.</param>
        /// <param name="action">Method accepting a Match as a parameter.</param>
        public static void ForEachMatchedText(String text, String regex, ScanString action)
        {
            Match pack = Regex.Match(text, regex);
            while ( pack.Success )
            {
                // A true result from the action ends the scan early.
                if (action(pack))
                    return;
                pack = pack.NextMatch();
            }
        }

        /// <summary>
        /// Find the versioned backup path corresponding to the original.
        /// </summary>
        /// <param name="path">Original file path and name to backup.<br />Version identifier is inserted before extension.</param>
        /// <returns>The next non-existent path. No existing files are renamed.</returns>
        public static String GetBackupPath(String path)
        {
            String dir = Path.GetDirectoryName(path);
            String name = Path.GetFileNameWithoutExtension(path);
            String ext = Path.GetExtension(path);

            String bak;
            int version = 0;
            // E.g. dir\Log_prm.h gives dir\Log_prm.1.h, or Log_prm.2.h if that exists; the first
            // free number is used.
            do
            {
                version++;
                bak = Path.Combine(dir, name + "." + version + ext);
            }
            while (File.Exists(bak));

            return bak;
        }

        /// <summary>
        /// Find the path of all existing files that match the wildcards in the specified <paramref name="path"/>.
        /// </summary>
        /// <param name="path">Search wildcard.<br />
        /// Does not support recursive search patterns.
        /// </param>
        /// <returns>Array of existing file paths that match the <paramref name="path"/>.<br />
        /// Null if the path has no folder.</returns>
        public static String[] FindFiles(String path)
        {
            // Only the platform separator counts, so a path using only the other slash returns
            // null. E.g. cfg\*.ini searches cfg for *.ini, without recursing.
            int nLastDir = path.LastIndexOf(Path.DirectorySeparatorChar);
            if ( nLastDir < 0 )
                return null;

            String sDir = path.Substring(0, nLastDir);
            String sFile = path.Substring(nLastDir + 1);

            return Directory.GetFiles(sDir, sFile, SearchOption.TopDirectoryOnly);
        }

        /// <summary>
        /// Synthesize the standard format as an English string.
        /// </summary>
        /// <param name="info">Fundamental data about a file path.</param>
        /// <returns>Text similar to a Win32 gui.</returns>
        public static String GetInfo(FileInfo info)
        {
            // Size is reported as 0 for a missing file.
            return String.Format("Info for file \"{0}\": {1}{2} {3} {4} {5} {6} {7} B {8}",
                info.FullName,
                info.Exists ? "" : "the file does not exist; ",
                info.IsReadOnly ? "read-only" : "read/write",
                info.Attributes.ToString(),
                info.CreationTime,
                info.LastAccessTime,
                info.LastWriteTime,
                info.Exists ? info.Length : 0,
                info.Name
            );
        }

        #endregion
    }

    #region ---------- Local Classes ----------

    /// <summary>
    /// Passed by reference to string generating methods
    /// </summary>
    class CStringBuilder
    {
        public StringBuilder Builder = new StringBuilder();

        /// <summary>
        /// Returns this so calls can be chained on the shared builder.
        /// </summary>
        public CStringBuilder Append(string text)
        {
            Builder.Append(text);

            return this;
        }

        public override string ToString()
        {
            return Builder.ToString();
        }
    }

    #endregion
}
