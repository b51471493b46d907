/*
 * Copies a list of source files into a destination tree and rebuilds each file's subfolder below
 * SourceFolder. A file is skipped when a destination copy with the same UTC write time and length
 * already exists. Callers set SourceFolder and DestFolder, add paths with AddSourceFile, then call
 * Execute once for each index. Execute sets the current file, which CurrentSubFolder and
 * CurrentFileNoPath read. The copy is throttled with a sleep after every buffer, and the timing of
 * one early buffer picks the later buffer size and delay. CopiedFiles collects each destination
 * path that Execute has written, matched or moved aside.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace VaultLocalCopy
{
    public class CopyFilesLib
    {
        /// <summary>
        /// Delays in milliseconds that Execute sleeps after each buffer write. FindNetworkSpeed
        /// returns one of them.
        /// </summary>
        public const int SLOWCONNECTION = 900;
        public const int MEDIUMCONNECTION = 700;
        public const int FASTCONNECTION = 300;
        /// <summary>
        /// Buffer sizes in megabytes that go with the delays above: 10 for slow, 16 for medium, 42
        /// for fast.
        /// </summary>
        public const int SLOWSIZE = 10;
        public const int MEDIUMSIZE = 16;
        public const int FASTSIZE = 42;

        /// <summary>
        /// SourceFolder is cut out of each file path to get its relative folder, and DestFolder is
        /// the root that folder is rebuilt under. Both must be set before CurrentSubFolder,
        /// SubFolder or Execute is used.
        /// </summary>
        public string SourceFolder;
        public string DestFolder;

        private string m_strError = "";

        /// <summary>
        /// Path last picked by SourceFile or Execute. An index past the end, or a failed Execute,
        /// clears it to empty.
        /// </summary>
        private string m_strCurrentFile = "";

        private List<string> m_strlFileList = new List<string>();

        /// <summary>
        /// Grows across Execute calls and is never cleared here.
        /// </summary>
        public List<string> CopiedFiles = new List<string>();

        public CopyFilesLib()
        {

        }

        public int FileCount
        {
            get { return m_strlFileList.Count; }
        }

        /// <summary>
        /// Returns the path at the index and makes it the current file. An index at or past the
        /// count returns "" and clears the current file.
        /// </summary>
        public string SourceFile(int p_i)
        {
            if (m_strlFileList.Count > 0)
            {
                if (p_i < m_strlFileList.Count)
                {
                    m_strCurrentFile = m_strlFileList[p_i];
                    return m_strlFileList[p_i];
                }
            }
            m_strCurrentFile = "";
            return "";
        }

        public void AddSourceFile(string p_strFile)
        {
            m_strlFileList.Add(p_strFile);
        }
        public string CurrentSubFolder
        {
            get
            {
                string strSubFolder = m_strCurrentFile.Replace(SourceFolder, "").Replace(CurrentFileNoPath, "");
                if (strSubFolder.StartsWith(@"\"))
                {
                    strSubFolder = strSubFolder.Substring(1);
                }
                if (strSubFolder == @"\")
                {
                    strSubFolder = "";
                }
                return strSubFolder;
            }
        }

        /// <summary>
        /// Unlike CurrentSubFolder, this uses GetDirectoryName, so there is no trailing separator.
        /// C:\X\Sub\a.bak gives "Sub". The current file is not changed.
        /// </summary>
        public string SubFolder(int p_i)
        {
            string strRslt = "";
            if (m_strlFileList.Count > 0)
            {
                if (p_i < m_strlFileList.Count)
                {
                    strRslt = Path.GetDirectoryName(m_strlFileList[p_i]).Replace(SourceFolder, "");
                }
            }
            if (strRslt.StartsWith(@"\"))
            {
                strRslt = strRslt.Substring(1);
            }
            return strRslt;
        }

        public string CurrentFileNoPath
        {
            get { return Path.GetFileName(m_strCurrentFile); }
        }

        public string SystemDrive
        {
            get { return Path.GetPathRoot(Environment.SystemDirectory); }
        }

        public string Error
        {
            get { return m_strError; }
        }

        /// <summary>
        /// Copies the file at the given index and returns false on any exception, with Error naming
        /// the step that failed. A source file that no longer exists returns true without copying.
        /// </summary>
        public bool Execute(int p_iFileNumber)
        {
            bool brslt = true;
            string strStep = "";
            m_strError = "";
            try
            {
                string strSrcfile = m_strlFileList[p_iFileNumber];
                m_strCurrentFile = strSrcfile;
                strStep = "checking file '" + m_strCurrentFile + "'";
                if (File.Exists(strSrcfile) == true)
                {

                    bool bCopy = true;

                    FileInfo OrigFileInfo = new FileInfo(strSrcfile);

                    strStep = "checking for destination folder " + DestFolder + @"\" + CurrentSubFolder;
                    string fullDestPath = Path.Combine(DestFolder, CurrentSubFolder);
                    if (Directory.Exists(fullDestPath) == false)
                    {
                        strStep = "creating destination folder " + fullDestPath;
                        Directory.CreateDirectory(fullDestPath);
                    }
                    //Check if file already created at destination, if so compare date and size before copy
                    string strDestFile = Path.Combine(fullDestPath, CurrentFileNoPath);
                    //Always rename .add files
                    if (strDestFile.ToUpper().EndsWith(".ADD"))
                    {
                        // Destination copies of .add files get a .bak extension, for example
                        // Sub\a.add becomes Sub\a.bak. The comparison below then uses the renamed
                        // path.
                        strDestFile = strDestFile.Substring(0, strDestFile.Length - 4) + ".bak";
                    }
                    string strMoveDestinationFileOutOfWayIfNotEqual = "";
                    if (File.Exists(strDestFile))
                    {
                        strStep = "comparing file '" + CurrentFileNoPath + "'";
                        FileInfo CompareFileInfo = new FileInfo(strDestFile);
                        if ((OrigFileInfo.LastWriteTimeUtc == CompareFileInfo.LastWriteTimeUtc && OrigFileInfo.Length == CompareFileInfo.Length))
                        {
                            //Files are identical - only created last night, don't bother copying
                            bCopy = false;
                            CopiedFiles.Add(strDestFile);
                        }
                        else
                        {
                            //Make sure we don't overwrite existing file
                            strMoveDestinationFileOutOfWayIfNotEqual = Path.ChangeExtension(strDestFile, null) + "_old.bak";
                            strStep = "renaming file in destination '" + strDestFile + "' to '" + strMoveDestinationFileOutOfWayIfNotEqual +"'";
                            // ChangeExtension with null strips the extension, so Sub\a.bak moves
                            // to Sub\a_old.bak. If that name already exists, Move throws and the
                            // outer catch reports the renaming step.
                            System.IO.File.Move(strDestFile, strMoveDestinationFileOutOfWayIfNotEqual);
                            // The old copy is recorded, so the clean-up keeps it if the copy below
                            // fails. After a finished copy it is deleted below.
                            CopiedFiles.Add(strMoveDestinationFileOutOfWayIfNotEqual);
                        }
                    }
                    if (bCopy == true)
                    {
                        // Counts reads up to 5 so the timing block at i == 4 runs only once per
                        // file.
                        int i = 0;
                        DateTime dtStartSegment = DateTime.Now;

                        DateTime dtEndSegment = DateTime.Now;
                        int intNetworkSpeed = MEDIUMCONNECTION;
                        int intBytesMB = 32;
                        byte[] buffer = new byte[intBytesMB * 1024 * 1024];

                        FileInfo FinalFileInfo = new FileInfo(strDestFile);
                        using (FileStream source = OrigFileInfo.OpenRead())
                        {
                            using (FileStream destination = FinalFileInfo.Create())
                            {
                                int count;
                                while ((count = source.Read(buffer, 0, buffer.Length)) > 0)
                                {
                                    destination.Write(buffer, 0, count);
                                    if (i < 5)
                                    {
                                        i++;
                                    }
                                    // dtStartSegment is reset after the third sleep, so the timing
                                    // covers the fourth read and write. With 32 MB buffers this
                                    // needs a file over 96 MB; smaller files keep the 700 ms delay
                                    // throughout.
                                    if (i == 4)
                                    {
                                        //Time a segment to see what the network speed is like
                                        dtEndSegment = DateTime.Now;
                                        intNetworkSpeed = FindNetworkSpeed(dtStartSegment, dtEndSegment);
                                        if (intNetworkSpeed == SLOWCONNECTION)
                                        {
                                            //10mb segments if slow
                                            intBytesMB = SLOWSIZE;
                                        }
                                        else if (intNetworkSpeed == MEDIUMCONNECTION)
                                        {
                                            intBytesMB = MEDIUMSIZE;
                                        }
                                        else if (intNetworkSpeed == FASTCONNECTION)
                                        {
                                            intBytesMB = FASTSIZE;
                                        }
                                        // Later reads fill this new buffer, so the segment size
                                        // changes mid-file.
                                        buffer = new byte[intBytesMB * 1024 * 1024];
                                        try
                                        {
                                            Console.WriteLine("32Mb copy took "+Math.Round((dtEndSegment - dtStartSegment).TotalSeconds,1)+" seconds");
                                        }
                                        catch { }
                                        Console.WriteLine( intBytesMB + "MB segments with " + intNetworkSpeed + "ms delay.");
                                    }
                                    // Runs after every write, including the last one.
                                    System.Threading.Thread.Sleep(intNetworkSpeed);
                                    dtStartSegment = DateTime.Now;
                                }
                            }
                        }
                        // Set after both streams are disposed, so no later write to the copy
                        // changes the time.
                        FinalFileInfo.LastWriteTimeUtc = OrigFileInfo.LastWriteTimeUtc;
                        CopiedFiles.Add(strDestFile);
                        Console.WriteLine("Finished copy to " + strDestFile);
                        //Remove previous copied file
                        if (strMoveDestinationFileOutOfWayIfNotEqual != "")
                        {
                            Console.WriteLine("Deleting previous existing file.");
                            try
                            {
                                // A failed delete is only logged; Execute still returns true.
                                File.Delete(strMoveDestinationFileOutOfWayIfNotEqual);
                            }
                            catch (Exception E)
                            {
                                Console.WriteLine("Error while deleting previous file '" + strMoveDestinationFileOutOfWayIfNotEqual + "' : " + E.Message);
                            }
                        }

                    }

                }
            }
            catch (Exception E)
            {
                brslt = false;
                m_strError = "Error while " + strStep + " - " + E.Message;
                Console.WriteLine(m_strError);
                // Clears the current file so CurrentSubFolder and CurrentFileNoPath no longer
                // point at the failed file.
                m_strCurrentFile = "";
            }
            return brslt;
        }

        /// <summary>
        /// More than 1500 ms counts as slow and less than 900 ms as fast. For example, 1.2 s falls
        /// in neither, so the result is medium: 700 ms delay and 16 MB segments.
        /// </summary>
        private int FindNetworkSpeed(DateTime p_dtStart, DateTime p_dtFinish)
        {
            int intNetworkSpeed = MEDIUMCONNECTION;
            if (p_dtFinish > p_dtStart.AddMilliseconds(1500))
            {
                intNetworkSpeed = SLOWCONNECTION;
            }
            else if (p_dtFinish < p_dtStart.AddMilliseconds(900))
            {
                intNetworkSpeed = FASTCONNECTION;
            }
            return intNetworkSpeed;
        }

        /// <summary>
        /// Reads the whole file into memory. BitConverter gives uppercase hex pairs joined by
        /// dashes, so removing the dashes leaves 32 hex characters.
        /// </summary>
        public string MD5HashFile(string fn)
        {
            byte[] hashBytes = MD5.Create().ComputeHash(File.ReadAllBytes(fn));
            return BitConverter.ToString(hashBytes).Replace("-", "");
        }
    }
}
