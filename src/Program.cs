using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace VaultLocalCopy
{
    class Program
    {
        private static List<string> m_strlDestMachines = new List<string>();
        private static string m_strDestShareSQL = @"QuanevelSQLBackups\Vault";

        static void Main(string[] args)
        {
            bool Success = true;
            int NumberOfArguments = args.Length;
            // More than three arguments are treated as three, so extra arguments are ignored
            // rather than sent to the prompt.
            if (NumberOfArguments > 3)
            {
                NumberOfArguments = 3;
            }
            //If first argument is /? or -? then show help
            //Should only be 1 argument
            if (args.Length == 1)
            {
                //If help is required, set to 0 arguments
                if (args[0].StartsWith("/?") || args[0].StartsWith("-?"))
                {
                    // A lone /? or -? falls through to the default branch, which prints usage and
                    // then asks for the computer names.
                    NumberOfArguments = 0;
                }
            }
            switch (NumberOfArguments)
            {
                case 1:
                    m_strlDestMachines.AddRange(args[0].Split(','));
                    break;
                case 2:
                    m_strlDestMachines.AddRange(args[0].Split(','));
                    m_strDestShareSQL = args[1];
                    break;
                // With three arguments the second one is not read; the share path is taken from
                // the third.
                case 3:
                    m_strlDestMachines.AddRange(args[0].Split(','));
                    m_strDestShareSQL = args[2];
                    break;
                default:
                    {
                        Console.WriteLine("Must specify destination computer to write to");
                        Console.WriteLine("Parameters:\r\nComputerName\r\n[Share (Default C$)]\r\n");
                        Console.WriteLine("E.g.\r\n  Disp1,Disp2 \"MyShare\\Path To Destination\"");
                        Console.WriteLine("\r\n\r\nEnter name of computer(s) to copy to: ");
                        // Names are split on commas only, so spaces around a comma stay part of
                        // the computer name.
                        m_strlDestMachines.AddRange(Console.ReadLine().Split(','));
                    }
                    break;
            }
            foreach (string strCurrentDestinationMachine in m_strlDestMachines)
            {
                // The name is built up to a UNC prefix: "Disp1" becomes "\\Disp1", and "\Disp1"
                // gets one more backslash.
                string strDestMachine = strCurrentDestinationMachine;
                //Ensure that dest has two backslashes on the front
                if (!strDestMachine.StartsWith(@"\"))
                {
                    strDestMachine = @"\" + strDestMachine;

                }
                if (!strDestMachine.StartsWith(@"\\"))
                {
                    strDestMachine = @"\" + strDestMachine;
                }
                CopyFilesLib CFL = new CopyFilesLib();
                CFL.SourceFolder = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory), @"QuanevelFiles\Vault\Temp");
                // The share is a relative path, so Path.Combine appends it to the machine, giving
                // "\\Disp1\QuanevelSQLBackups\Vault" by default.
                CFL.DestFolder = Path.Combine(strDestMachine, m_strDestShareSQL);
                string[] FilePatterns = { "*.bak", "*.add" };
                try
                {
                    foreach (string strPattern in FilePatterns)
                    {
                        string[] FILES = Directory.GetFiles(CFL.SourceFolder, strPattern, SearchOption.AllDirectories);
                        foreach (string strFile in FILES)
                        {
                            try
                            {
                                if (File.Exists(strFile))
                                {
                                    //Only list files that aren't more than an hour old
                                    FileInfo F = new FileInfo(strFile);
                                    // Only files written within the last hour are queued. Older
                                    // ones are never copied and can be removed by the clean-up
                                    // below.
                                    if (F.LastWriteTimeUtc >= DateTime.UtcNow.AddHours(-1))
                                    {
                                        CFL.AddSourceFile(strFile);
                                    }
                                }
                            }
                            catch (Exception E)
                            {
                                Console.WriteLine("Error setting up to copy file " + strFile + ": " + E.Message);
                            }
                        }
                    }
                }
                catch (Exception E)
                {
                    Console.WriteLine("Error finding files to copy: " + E.Message);
                    // A failure while listing source files counts as a failed copy, and the run
                    // goes on with the next machine.
                    Success = false;
                    continue;
                }

                for (int i = 0; i < CFL.FileCount; i++)
                {
                    Console.WriteLine("Copying file " + CFL.SourceFile(i));
                    bool brslt = CFL.Execute(i);
                    // Once one copy fails, Success stays false for the rest of the run and across
                    // every machine.
                    if (Success)
                    {
                        Success = brslt;
                    }
                }
                //Now remove all files in the destination path that we didn't copy - may have been an older version of the file
                List<string> lstFolders = new List<string>();
                // Clean-up is limited to the subfolders of files queued this run. Other
                // destination folders are never touched.
                for (int i = 0; i < CFL.FileCount; i++)
                {
                    string strFolder = CFL.SubFolder(i);
                    if (!lstFolders.Contains(strFolder))
                    {
                        lstFolders.Add(strFolder);
                    }
                }
                foreach (string strFolder in lstFolders)
                {
                    string strFullPathOfFolder = Path.Combine(CFL.DestFolder, strFolder);
                    if (Directory.Exists(strFullPathOfFolder))
                    {
                        string[] FilesToDelete = Directory.GetFiles(strFullPathOfFolder, "*.*", SearchOption.AllDirectories);
                        foreach (string strFileToDelete in FilesToDelete)
                        {
                            bool bFound = false;
                            // Paths are compared without regard to case, since network share paths
                            // are not case sensitive.
                            foreach (string strFile in CFL.CopiedFiles)
                            {
                                if (strFile.ToUpper() == strFileToDelete.ToUpper())
                                {
                                    bFound = true;
                                }
                            }
                            // Anything not written or matched this run is deleted, including the
                            // partial file from a failed copy and .bak files over an hour old.
                            if (!bFound)
                            {
                                //Not found it in list of copied files, so must be old copy - delete it
                                try
                                {
                                    if (File.Exists(strFileToDelete))
                                    {
                                        File.Delete(strFileToDelete);
                                    }
                                }
                                catch (Exception E)
                                {
                                    Console.WriteLine("Error deleting existing file from destination folder. File: " + strFileToDelete);
                                    Console.WriteLine("Error: " + E.Message);
                                }
                            }
                        }
                    }
                }
            }

            // Without arguments the tool was run interactively, so it waits for a key before the
            // window can close.
            if (args.Length < 1)
            {
                Console.WriteLine("\r\nPress any key to exit.");
                Console.ReadKey();
            }
            if (!Success)
            {
                Console.WriteLine("Finished with errors");
                // Exit code 999 signals that at least one copy, or the listing of source files,
                // failed. Delete errors do not set it.
                System.Environment.Exit(999);
            }

        }
    }
}
