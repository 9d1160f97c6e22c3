/*
 * Prunes old history files under a backup target. The target path, which may begin with a volume
 * GUID name, is first turned into a drive-letter path. Every folder below it is then walked. In
 * each folder, each group of files sharing a name stem marked by a "_LAST" file is cut down to its
 * seven newest by last write time. Errors in one folder are printed and the walk goes on.
 */
using System;
using System.IO;
using System.Diagnostics;//FileVersionInfo
using System.ComponentModel;//Win32Exception
using System.Collections.Generic;
using System.Management;
using System.Linq;


namespace ObsaVio.Backup
{
	class CDeleteOldHistoryFiles
	{
		string m_strPath;

		public CDeleteOldHistoryFiles(string strPath)
		{
			m_strPath = strPath;
		}

		/// <summary>
		/// Works on one folder only, without recursion. For "plan.xml_LAST" the extension
		/// ".xml_LAST" loses its five-character suffix, giving the stem "plan.xml". Every file in
		/// the folder whose name starts with that stem, the "_LAST" file included, forms one group.
		/// </summary>
		void FindFiles(DirectoryInfo root)
		{
			FileInfo[] files = root.GetFiles();
			List<string> allmatcheslist = new List<string>();
			if (files != null)
			{
				foreach (FileInfo fi in files)
				{
					if (fi.Extension.EndsWith("_LAST"))
					{
						string strTempExtension = fi.Extension;
						strTempExtension = strTempExtension.Substring(0, strTempExtension.Count() - 5);
						allmatcheslist.Add(fi.Name.Substring(0, fi.Name.Count() - fi.Extension.Count() + strTempExtension.Count()));
					}
				}
			}

			if (allmatcheslist.Count()>0)
			{

				foreach (string strFileName in allmatcheslist)
				{
					List<FileInfo> matches_list = files.Where(f => f.Name.StartsWith(strFileName)).ToList();

					// Oldest first, so with 10 matches the loop deletes indices 0 to 2 and keeps
					// the 7 newest; groups of 7 or fewer are left alone.
					List<FileInfo> sortedInfos = matches_list.OrderBy(f => f.LastWriteTime).ToList();
					if (sortedInfos.Count()>7)
					{
						for (int i = 0; i < sortedInfos.Count - 7; i++)
						{
							FileInfo fileinfo = sortedInfos[i];
							fileinfo.Delete();
						}
					}
				}
			}
		}


		void WalkDirectoryTree(DirectoryInfo root)
		{

			DirectoryInfo[] subDirs = null;

			// First, process all the files directly under this folder 
			try
			{
				FindFiles(root);
			}
			// This is thrown if even one of the files requires permissions greater 
			// than the application provides. 
			catch (UnauthorizedAccessException e)
			{
				// This code just writes out the message and continues to recurse. 
				Console.WriteLine(e.Message);
			}

			catch (DirectoryNotFoundException e)
			{
				Console.WriteLine(e.Message);
			}

			catch (PathTooLongException e)
			{
				Console.WriteLine(e.Message);
			}

			catch (System.Exception e)
			{
				Console.WriteLine(e.Message);
			}



			// Now find all the subdirectories under this directory.
			try {
				// Subfolders are listed and walked even when processing this folder's files threw;
				// if listing them fails, recursion stops at this folder.
				subDirs = root.GetDirectories();
			}
			catch (Exception e) {
				Console.WriteLine(e.Message);
			}

			if (subDirs != null) {
				foreach (DirectoryInfo dirInfo in subDirs)
				{
					WalkDirectoryTree(dirInfo);
				}
			}
		}

		/// <summary>
		/// Cuts the path just past the character after the first "}", so "\\?\Volume{...}\Backups"
		/// gives the prefix "\\?\Volume{...}\", then swaps that prefix for the matching volume's
		/// drive letter plus "\". Returns null when there is no "}", and the path unchanged when no
		/// volume matches or a lookup throws.
		/// </summary>
		string ConvertTargetPath(string szTargetPath) {
			string szCurPath = szTargetPath;

			try {
				if (!szTargetPath.Contains("}"))
				{
					return null;
				}

				string szDeviceID = szCurPath.Substring(0, szTargetPath.IndexOf("}")+2);

				using (ManagementObjectSearcher oSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_Volume"))
				using (ManagementObjectCollection oVolumes = oSearcher.Get())
				foreach (ManagementObject oReturn in oVolumes)
				{
					string szTempDeviceID = oReturn["DeviceID"].ToString();

					if (szTempDeviceID.Equals(szDeviceID))
					{
						string szDrivelLetter = oReturn["DriveLetter"].ToString();
						szCurPath = szCurPath.Replace(szDeviceID, szDrivelLetter + "\\");

						break;
					}
				}

			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message);
			}

			return szCurPath;
		}

		public void ProcessDeletingFiles()
		{
			string strTargetPath = ConvertTargetPath(m_strPath);
			if (strTargetPath == null)
			{
				return;
			}

			DirectoryInfo dirInfo = new DirectoryInfo(strTargetPath);

			WalkDirectoryTree(dirInfo);

		}
	}
}
