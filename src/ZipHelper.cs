/*
 * Zip and unzip helpers built on SharpZipLib. ZipFile and ZipStream write one stream as a single
 * entry, with optional percent progress. ZipDirectory walks a folder recursively and stores each
 * file under a name relative to the folder's parent, sharing one Crc32 across files. The extract
 * methods read entries in order through ZipInputStream and create folders as needed. Every method
 * that writes to disk first checks with IsInFolder that the entry resolves inside the target
 * folder, and skips it otherwise.
 */
using System;
using System.IO;
using System.ComponentModel;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Checksum;

namespace FeedBack
{
    public static class ZipHelper
    {
        /// <summary>
        /// Uses compression level 6 and no progress reporting.
        /// </summary>
        public static void ZipFile(string FileToZip, string ZipedFile)
        {
            ZipFile(FileToZip, ZipedFile, 6, null);
        }

        public static void ZipFile(string FileToZip, string ZipedFile, int compressionLevel, ProgressChangedEventHandler progressEvent)
        {
            // A missing source throws before the destination is touched; File.Create below
            // overwrites an existing destination.
            if (!File.Exists(FileToZip))
            {
                throw new FileNotFoundException("The specified file " + FileToZip + " could not be found. Zipping aborderd");
            }

            using (FileStream StreamToZip = new FileStream(FileToZip, FileMode.Open, FileAccess.Read))
            using (FileStream ZipFile = File.Create(ZipedFile))
            {
                // The entry is named by the file name alone, so the archive holds no folder path.
                ZipStream(StreamToZip, ZipFile, Path.GetFileName(FileToZip),
                    compressionLevel, progressEvent);

                StreamToZip.Close();
                ZipFile.Close();
            }
        }

        static public void ZipStream(Stream inStream, Stream outStream, string fileName,
                                int compressionLevel, ProgressChangedEventHandler progressEvent)
        {
            long size = 0;
            try
            {
                // If Length throws, as on a non-seekable stream, size stays 0 and progress reports
                // raw byte counts instead of percentages.
                size = inStream.Length;
            }
            catch
            {
            }

            ZipOutputStream ZipOutStream = new ZipOutputStream(outStream);

            ZipEntry ze = new ZipEntry(fileName);
            ZipOutStream.PutNextEntry(ze);

            ZipOutStream.SetLevel(compressionLevel);

            byte[] buffer = new byte[1024];
            long sumRead = 0;
            while (true)
            {
                int sizeRead = inStream.Read(buffer, 0, buffer.Length);
                if (sizeRead <= 0)
                {
                    break;
                }

                ZipOutStream.Write(buffer, 0, sizeRead);
                sumRead += sizeRead;

                if (progressEvent != null)
                {
                    // Example: with size 4096, the first 1024-byte read gives progressVal 25; with
                    // size unknown it gives 1024.
                    int progressVal = size > 0 ? (int)((double)sumRead / size * 100) : (int)sumRead;
                    ProgressChangedEventArgs pea = new ProgressChangedEventArgs(progressVal, null);
                    progressEvent(null, pea);
                }
            }

            ZipOutStream.Finish();
            ZipOutStream.Close();
        }

        public static void ZipDirectory(string SourceDirectory, string ZipedFileName)
        {
            if (!Directory.Exists(SourceDirectory))
            {
                throw new DirectoryNotFoundException("The specified directory " + SourceDirectory + " could not be found. Zipping aborderd");
            }

            // Creates the archive's folder if needed; an archive name with no folder part is
            // written to the current directory.
            string ZipPath = Path.GetDirectoryName(ZipedFileName);
            if (ZipPath != string.Empty && !Directory.Exists(ZipPath))
            {
                Directory.CreateDirectory(ZipPath);
            }

            Crc32 crc = new Crc32();
            using (ZipOutputStream OutPutStream = new ZipOutputStream(File.Create(ZipedFileName)))
            {
                OutPutStream.SetLevel(6);

                // Normalizes to backslashes and drops trailing ones, so the last backslash marks
                // where the folder's own name begins.
                SourceDirectory = SourceDirectory.Replace('/', '\\').TrimEnd('\\');

                //ParentPath为SourceDirectory的父目录，在压缩时可以去掉得到的压缩包中的根目录
                int pos = SourceDirectory.LastIndexOf('\\');
                // Example: C:\data\DBCache\ becomes C:\data\DBCache, ParentPath is C:\data\, and
                // C:\data\DBCache\a.txt is stored as DBCache\a.txt. With no backslash, pos is -1
                // and ParentPath is empty, so entries keep the full path as given.
                string ParentPath = SourceDirectory.Substring(0, pos + 1);
                //递归压缩子目录

                ZipDirectory(ParentPath, SourceDirectory, crc, OutPutStream);

                OutPutStream.Finish();
                OutPutStream.Close();
            }
        }

        /// <summary>
        /// Recurses into subfolders; only files add entries, so empty folders do not appear in the
        /// archive.
        /// </summary>
        private static void ZipDirectory(string ParentPath, string SourceDirectory, Crc32 crc, ZipOutputStream OutPutStream)
        {
            DirectoryInfo di = new DirectoryInfo(SourceDirectory);
            System.IO.FileSystemInfo[] fileList = di.GetFileSystemInfos();
            string FilePath;
            //遍历子目录
            foreach (System.IO.FileSystemInfo fileSysInfo in fileList)
            {
                FilePath = System.IO.Path.Combine(SourceDirectory, fileSysInfo.Name);
                if (Directory.Exists(FilePath))
                {
                    ZipDirectory(ParentPath, FilePath, crc, OutPutStream);
                }
                else
                {
                    ZipFile(ParentPath, FilePath, crc, OutPutStream);
                }
            }
        }

        /// <summary>
        /// Allocates a buffer the size of the file, reads into it with one Read call, and computes
        /// the CRC with the shared Crc32, reset first so the previous file's bytes do not carry
        /// over. The entry name is FilePath with ParentPath cut off, and its time is the moment of
        /// zipping, not the file's own time.
        /// </summary>
        private static void ZipFile(string ParentPath, string FilePath, Crc32 crc, ZipOutputStream OutPutStream)
        {
            FileStream fileStream = File.OpenRead(FilePath);

            byte[] buffer = new byte[fileStream.Length];
            fileStream.Read(buffer, 0, buffer.Length);

            ZipEntry newEntry = new ZipEntry(FilePath.Substring(ParentPath.Length));
            newEntry.DateTime = DateTime.Now;
            newEntry.Size = fileStream.Length;

            fileStream.Close();

            crc.Reset();
            crc.Update(buffer);

            newEntry.Crc = crc.Value;
            OutPutStream.PutNextEntry(newEntry);
            OutPutStream.Write(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Extracts into the folder that contains the archive.
        /// </summary>
        public static void UnZipFile(string SourceZipFile)
        {
            UnZipFile(SourceZipFile, Path.GetDirectoryName(SourceZipFile), null);
        }

        public static void UnZipFile(string SourceZipFile, ProgressChangedEventHandler progressEvent)
        {
            UnZipFile(SourceZipFile, Path.GetDirectoryName(SourceZipFile), progressEvent);
        }

        /// <summary>
        /// Extracts only the first entry whose full name matches innerFileName, ignoring case, that
        /// is a file and that resolves inside UnZipPath. Empty arguments return without doing
        /// anything, and when nothing matches nothing is written.
        /// </summary>
        public static void UnZipInnerFile(string SourceZipFile, string innerFileName, string UnZipPath)
        {
            if (string.IsNullOrEmpty(SourceZipFile) || string.IsNullOrEmpty(innerFileName) || string.IsNullOrEmpty(UnZipPath))
            {
                return;
            }

            int bufferSize = 2048;
            byte[] buffer = new byte[bufferSize];
            using (Stream InputStream = File.OpenRead(SourceZipFile))
            {
                ZipInputStream s = new ZipInputStream(InputStream);
                ZipEntry theEntry;

                while ((theEntry = s.GetNextEntry()) != null)
                {
                    if (innerFileName.Equals(theEntry.Name, StringComparison.InvariantCultureIgnoreCase) && theEntry.IsFile && IsInFolder(UnZipPath, theEntry.Name))
                    {
                        // Combining with the entry's own folder part places an entry from a
                        // subfolder under the same subfolder of UnZipPath.
                        string directoryName = Path.Combine(UnZipPath, Path.GetDirectoryName(theEntry.Name));
                        string fileName = Path.GetFileName(theEntry.Name);
                        if (!Directory.Exists(directoryName))
                        {
                            Directory.CreateDirectory(directoryName);
                        }

                        if (string.IsNullOrEmpty(fileName))
                        {
                            break;
                        }
                        FileStream streamWriter = File.Create(Path.Combine(UnZipPath, theEntry.Name));
                        while (true)
                        {
                            int size = s.Read(buffer, 0, buffer.Length);
                            if (size <= 0)
                            {
                                break;
                            }
                            streamWriter.Write(buffer, 0, size);
                        }
                        streamWriter.Close();
                        break;
                    }
                }
                s.Close();
            }
        }
        /// <summary>
        /// Creates dir if needed and extracts every entry that stays inside it; folder entries only
        /// create folders. Any exception returns false and may leave the files already written.
        /// </summary>
        public static bool UnZipFiles(string file, string dir)
        {
            try
            {
                //读取压缩文件(zip文件)，准备解压缩
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                using (ZipInputStream s = new ZipInputStream(File.OpenRead(file)))
                {
                    ZipEntry theEntry;

                    while ((theEntry = s.GetNextEntry()) != null)//解压文件到指定的目录
                    {
                        // Entries resolving outside dir are skipped without being reported.
                        if (!IsInFolder(dir, theEntry.Name))
                        {
                            continue;
                        }

                        string directoryName = Path.GetDirectoryName(theEntry.Name);//取得文件路径

                        string fileName = Path.GetFileName(theEntry.Name);//取得文件名

                        if (directoryName != String.Empty)   //如果文件路径不为空，则创建文件夹
                        {
                            Directory.CreateDirectory(Path.Combine(dir, directoryName));
                        }

                        if (fileName != String.Empty) //如果文件不为空，则进行解压缩
                        {
                            using (FileStream streamWriter = File.Create(Path.Combine(dir, theEntry.Name)))
                            {
                                int size = 2048;
                                byte[] data = new byte[size];
                                while (true)
                                {
                                    size = s.Read(data, 0, data.Length);
                                    if (size > 0)
                                    {
                                        streamWriter.Write(data, 0, size);
                                    }
                                    else
                                    {
                                        break;
                                    }
                                }
                                streamWriter.Close();
                            }
                        }
                    }

                    s.Close();
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Matches on the file-name part only, ignoring case, so a.txt also matches an entry inside
        /// a subfolder. Returns the first match's bytes, or null when nothing matches. Nothing is
        /// written to disk, so no folder check is made.
        /// </summary>
        public static byte[] UnZipInnerFile(string SourceZipFile, string innerFileName)
        {
            if (string.IsNullOrEmpty(SourceZipFile) || string.IsNullOrEmpty(innerFileName))
            {
                return null;
            }

            int bufferSize = 2048;
            byte[] buffer = new byte[bufferSize];
            byte[] bRet = null;
            using (Stream InputStream = File.OpenRead(SourceZipFile))
            {
                ZipInputStream s = new ZipInputStream(InputStream);
                ZipEntry theEntry;

                while ((theEntry = s.GetNextEntry()) != null)
                {
                    if (innerFileName.Equals(Path.GetFileName(theEntry.Name), StringComparison.InvariantCultureIgnoreCase) && theEntry.IsFile)
                    {
                        // The capacity is only a starting size; the stream grows for larger
                        // entries.
                        using (MemoryStream ms = new MemoryStream(10000))
                        {
                            while (true)
                            {
                                int size = s.Read(buffer, 0, buffer.Length);
                                if (size <= 0)
                                {
                                    break;
                                }
                                ms.Write(buffer, 0, size);
                            }
                            bRet = ms.ToArray();
                            break;
                        }
                    }
                }
                s.Close();
            }
            return bRet;
        }

        /// <summary>
        /// Errors opening the file propagate; the file stream is disposed when extraction returns
        /// or throws.
        /// </summary>
        public static bool UnZipFile(string SourceZipFile, string UnZipPath, ProgressChangedEventHandler progressEvent)
        {
            using (Stream InputStream = File.OpenRead(SourceZipFile))
            {
                return UnZipStream(InputStream, UnZipPath, progressEvent);
            }
        }

        /// <summary>
        /// Returns false without reading for a null stream or an empty path. It returns true only
        /// if at least one entry wrote one or more bytes, so an archive holding only empty or
        /// skipped entries returns false.
        /// </summary>
        public static bool UnZipStream(Stream inStream, string UnZipPath, ProgressChangedEventHandler progressEvent)
        {
            if (inStream == null || string.IsNullOrEmpty(UnZipPath))
            {
                return false;
            }

            bool bRet = false;

            ZipInputStream s = new ZipInputStream(inStream);
            try
            {
                ZipEntry theEntry;
                int bufferSize = 2048;
                byte[] buffer = new byte[bufferSize];

                while ((theEntry = s.GetNextEntry()) != null)
                {
                    if (!IsInFolder(UnZipPath, theEntry.Name))
                    {
                        continue;
                    }

                    string directoryName = Path.Combine(UnZipPath, Path.GetDirectoryName(theEntry.Name));
                    string fileName = Path.GetFileName(theEntry.Name);
                    if (!Directory.Exists(directoryName))
                    {
                        Directory.CreateDirectory(directoryName);
                    }

                    if (!string.IsNullOrEmpty(fileName))
                    {
                        using (FileStream streamWriter = File.Create(Path.Combine(UnZipPath, theEntry.Name)))
                        {
                            int size;
                            long totalLen = 0;
                            long sumRead = 0;
                            try
                            {
                                // If Length throws, totalLen stays 0 and no progress is raised for
                                // this entry; progress restarts from zero for each entry.
                                totalLen = s.Length;
                            }
                            catch
                            {
                            }
                            while (true)
                            {
                                size = s.Read(buffer, 0, buffer.Length);
                                if (size <= 0)
                                {
                                    break;
                                }

                                sumRead += size;
                                streamWriter.Write(buffer, 0, size);

                                if (progressEvent != null)
                                {
                                    if (totalLen > 0)
                                    {
                                        int progressVal = (int)((double)sumRead / totalLen * 100);
                                        ProgressChangedEventArgs pea = new ProgressChangedEventArgs(progressVal, null);
                                        progressEvent(null, pea);
                                    }
                                }
                            }

                            streamWriter.Close();

                            bRet |= (sumRead > 0);
                        }
                    }
                }
            }
            finally
            {
                // Closing in finally releases the zip stream even when a write throws; the
                // exception still propagates.
                s.Close();
            }
            return bRet;
        }

        // An entry name may only lead to a file inside the folder it is extracted to.
        private static bool IsInFolder(string folder, string entryName)
        {
            // Example: folder C:\out and entry ..\x.txt resolve to C:\x.txt, which does not start
            // with C:\out\, so the entry is rejected. The added separator stops C:\output from
            // passing as inside C:\out, and an absolute entry name replaces the root in
            // Path.Combine, so it passes only if it lies inside.
            string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(Path.Combine(root, entryName)).StartsWith(root, StringComparison.Ordinal);
        }
    }
}
