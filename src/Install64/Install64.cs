/*
 * Copies the top-level files of a source folder into a destination folder and records the copied
 * paths in a multi-string registry value under HKLM, or deletes the recorded files and the
 * registry keys again. Main picks the action from the first argument, ParseOtherArgs fills the
 * shared mOtherArgs options, and Install or Uninstall then runs. Every step reports through Log,
 * which needs mOtherArgs set before it can write to the log file. The registry list written by
 * Install is the only link to a later Uninstall run.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace Install64
{
	public class OtherArgs
	{
		public string LogFile;
		public bool Pause = false;
		public int UILevel = 0;
	}

	class Program
	{
		private const string REG_KEY_DALVAVIA = @"SOFTWARE\Dalvavia";
		private const string REG_KEY_CSP = @"SOFTWARE\Dalvavia\CSPInstaller";
		private const string REG_VALUE_FILES = "Files";

		private const string PARAM_APPDIR = "[APPDIR]";

		private static OtherArgs mOtherArgs;

		static void Main(string[] args)
		{
			// With no arguments the usage text is shown and the program waits for a key, whatever
			// options would have said.
			if ((args.Length == 0))
			{
				Console.WriteLine(" !No parameters. Use \"/install <srcpath><dstpath>\" or \"/uninstall\"");
				Console.WriteLine("  options:");
				Console.WriteLine("  -log <path>    path to log file");
				Console.WriteLine("  -wait          wait for keypress before exiting");
				Console.ReadKey();
				return;
			}
			string action = args[0];
			if ((action.Equals("/install", StringComparison.OrdinalIgnoreCase)) || (action.Equals("/i", StringComparison.OrdinalIgnoreCase)))
			{
				// install
				if ((args.Length < 3))
				{
					Console.WriteLine(" !Not enough parameters for INSTALL");
					return;
				}
				// For install, options start after the two paths, at index 3; for uninstall they
				// start at index 1.
				ParseOtherArgs(args, 3);

				Install(args[1], args[2]);
			}
			else if ((action.Equals("/uninstall", StringComparison.OrdinalIgnoreCase)) || (action.Equals("/u", StringComparison.OrdinalIgnoreCase)))
			{
				// uninstall
				ParseOtherArgs(args, 1);

				Uninstall();
			}
			else
			{
				// mOtherArgs stays null on this path, so the final pause below is skipped even if
				// -wait was given.
				Console.WriteLine(" !Unknown action: '" + action);
			}

			if ((mOtherArgs != null) && (mOtherArgs.Pause))
			{
				Console.ReadKey();
			}

			return;
		}

		/// <summary>
		/// Unrecognised arguments are ignored, and a -log or -uilevel given as the last argument
		/// has no value, so it is ignored too.
		/// </summary>
		private static void ParseOtherArgs(string[] args, int startIndex)
		{
			mOtherArgs = new OtherArgs();
			if ((args != null) && (args.Length > startIndex))
			{
				for (int i = startIndex; i < args.Length; i++)
				{
					try
					{
						if ((args[i].Equals("-log", StringComparison.OrdinalIgnoreCase)) && (args.Length > i + 1))
						{
							// log file
							mOtherArgs.LogFile = args[++i];
						}
						else
						if ((args[i].Equals("-wait", StringComparison.OrdinalIgnoreCase)))
						{
							// pause
							mOtherArgs.Pause = true;
						}
						else
						if ((args[i].Equals("-uilevel", StringComparison.OrdinalIgnoreCase)) && (args.Length > i + 1))
						{
							// If the value is not an integer, TryParse sets UILevel to 0.
							int.TryParse(args[++i], out mOtherArgs.UILevel);
						}
					}
					catch (Exception ex)
					{
						Log("!ParseOtherArgs exception: " + ex.ToString());
					}
				}
			}
			if (mOtherArgs.UILevel > 0)
			{
				Log(string.Format("UILevel={0}", mOtherArgs.UILevel));
			}
		}

		/// <summary>
		/// Always echoes to the console, but appends to the log file only when that file already
		/// exists; it never creates the file.
		/// </summary>
		private static void Log(string msg)
		{
			if (string.IsNullOrEmpty(msg))
				return;

			Console.WriteLine(msg);

			try
			{
				string fn = mOtherArgs?.LogFile;
				if ((string.IsNullOrWhiteSpace(fn)) || (!File.Exists(fn)))
					return;
				using (StreamWriter w = File.AppendText(fn))
				{
					DateTime now = DateTime.Now;
					string pid = Process.GetCurrentProcess().Id.ToString();
					string pidpad = "     ";
					// Right-aligns the id in five characters, so pid "1234" gets one leading
					// space: " 1234".
					pidpad = pidpad.Remove(0, pid.Length);
					string tid = Thread.CurrentThread.ManagedThreadId.ToString();
					string tidpad = "     ";
					tidpad = tidpad.Remove(0, tid.Length);
					// Each line reads month/day/year hour:minute:second,milliseconds;pid;tid;
					// message.
					string line = string.Format("{0}/{1}/{2} {3}:{4}:{5},{6};{7}{8};{9}{10}; {11}\r\n",
							now.Month.ToString("D2"), now.Day.ToString("D2"), now.Year.ToString("D4"),
							now.Hour.ToString("D2"), now.Minute.ToString("D2"), now.Second.ToString("D2"), now.Millisecond.ToString("D3"),
							pidpad, pid, tidpad, tid, msg);

					w.Write(line);
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine("!cannot write log: " + ex.Message);
			}
		}

		private static bool Install(string srcDir, string destDir)
		{
			Log("---Install64.Install START---");
			bool result = false;
			try
			{
				#region resolve variables
				// The placeholder is replaced with the InstallDir value read from the 32-bit
				// (WOW6432Node) view of HKLM; if that value is absent, srcDir keeps the literal
				// placeholder and fails the existence check below.
				if (srcDir.Contains(PARAM_APPDIR))
				{
					Log(" resolving [APPDIR] ...");

					using (RegistryKey rk1 = Registry.LocalMachine.OpenSubKey(@"Software\WOW6432Node\Dalvavia\Long-Term Docs Signer"))
					{
						string appDir = (string)rk1.GetValue("InstallDir", null);
						if (appDir != null)
						{
							srcDir = srcDir.Replace(PARAM_APPDIR, appDir);
						}
						else
						{
							Log(" !InstallDir value not found");
						}
					}
				}
				#endregion

				if (!Directory.Exists(srcDir))
				{
					Log(" ! Source directory does not exist");
					return result;
				}
				if (!Directory.Exists(destDir))
				{
					Log(" ! Destination directory does not exist");
					return result;
				}

				StringBuilder sb = new StringBuilder();

				int countSuccess = 0;
				int countError = 0;

				string[] files = null;
				try
				{
					// Only files directly in srcDir are taken; subfolders are not copied.
					files = Directory.GetFiles(srcDir);
				}
				catch (Exception ex)
				{
					Log(" !failed to get files in folder '" + srcDir + "' : " + ex.Message);
					return result;
				}

				foreach (string sf in files)
				{
					try
					{
						string fileName = Path.GetFileName(sf);
						string df = Path.Combine(destDir, fileName);
						if (CopyFile(sf, df))
						{
							// Each path ends with '\n', so for two files the text "a\nb\n" splits
							// into ["a", "b", ""]; Uninstall skips the empty last entry.
							sb.AppendFormat("{0}\n", df);
							countSuccess++;
						}
						else
						{
							countError++;
						}
					}
					catch (Exception x)
					{
						countError++;
						Log(" !failed to process source file: " + x.Message);
					}
				}

				// When nothing was copied, the registry is left unchanged, so any list from an
				// earlier install stays.
				if (countSuccess > 0)
				{
					try
					{
						string[] fileList = sb.ToString().Split('\n');
						if (fileList.Length > 0)
						{
							Log(@"Opening registry key SOFTWARE\Dalvavia\CSPInstaller ...");
							using (RegistryKey rk2 = Registry.LocalMachine.CreateSubKey(REG_KEY_CSP))
							{
								Log("Writing file list...");
								// A string array is stored as REG_MULTI_SZ and replaces any
								// earlier list, so files recorded by a previous install are no
								// longer tracked.
								rk2.SetValue(REG_VALUE_FILES, fileList);
								Log(" OK");
							}
						}
					}
					catch (Exception ex)
					{
						Log(" !Failed to write file list to registry: " + ex.Message);
						return result;
					}
				}

				Log(string.Format("Total files: {0} ({1} succeeded, {2} failed)", files.Length, countSuccess, countError));

				// True even when some copies failed; false only when a folder is missing, listing
				// fails, the registry write fails or an exception escapes.
				result = true;
				return result;
			}
			catch (Exception ex)
			{
				Log("!" + ex.ToString());
				return result;
			}
			finally
			{
				Log("---Install64.Install END (" + result.ToString() + ")---");
			}
		}

		private static bool CopyFile(string src, string dst)
		{
			Log("Copying '" + src + "' -> '" + dst + "' ...");
			try
			{
				// Overwrites an existing destination file.
				File.Copy(src, dst, true);
				Log(" OK");
				return true;
			}
			catch (Exception ex)
			{
				Log(" !Failed: " + ex.Message);
				return false;
			}
		}
		private static bool MoveFile(string src, string dst)
		{
			if (CopyFile(src, dst))
			{
				Log("Deleting '" + src + "' ...");
				try
				{
					File.Delete(src);
					Log(" OK");
				}
				catch (Exception ex)
				{
					Log(" *Failed: " + ex.Message);
				}
				
				// Returns true once the copy succeeded, even when deleting the source failed.
				return true;
			}
			else
				return false;
		}

		private static bool Uninstall()
		{
			Log("---Install64.Uninstall START---");
			bool result = false;
			try
			{
				Log(@"Opening registry key SOFTWARE\Dalvavia\CSPInstaller ... ");
				// CreateSubKey opens the key or creates it, so a missing key leads to an empty
				// list rather than an error.
				using (RegistryKey rk1 = Registry.LocalMachine.CreateSubKey(REG_KEY_CSP))
				{
					Log("Success, reading file list...");
					int numTotal = 0;
					int numOk = 0;
					int numErr = 0;

					// A missing value yields one empty entry, giving a total of zero.
					string[] fileList = (string[])rk1.GetValue(REG_VALUE_FILES, new string[] { "" });
					foreach (string fn in fileList)
					{
						if (string.IsNullOrEmpty(fn))
							continue;
						numTotal++;
						try
						{
							Log("Removing " + fn + " ...");
							// File.Delete does not throw for a file that is already gone, so such
							// entries count as removed.
							File.Delete(fn);
							Log(" OK");
							numOk++;
						}
						catch (Exception ex)
						{
							Log(" !Failed: " + ex.Message);
							numErr++;
						}
					}
					Log(string.Format("Total files: {0} ({1} succeded, {2} failed)", numTotal, numOk, numErr));

					// The key, and with it the list, is removed only when every listed file was
					// deleted, so failed entries stay recorded for a later run; with zero entries
					// 0 == 0 also removes it.
					if (numOk == numTotal)
					{
						Log("Removing registry key " + rk1.Name + "...");
						try
						{
							Registry.LocalMachine.DeleteSubKey(REG_KEY_CSP);
							Log(" OK");
						}
						catch (Exception ex)
						{
							Log(" *Failed to remove registry key: " + ex.ToString());
						}
					}
				}
				try
				{
					// The parent key is removed only when it has no subkeys left; any failure
					// here, including OpenSubKey returning null for an absent key, is only logged
					// and does not change the result.
					using (RegistryKey rk2 = Registry.LocalMachine.OpenSubKey(REG_KEY_DALVAVIA))
					{
						if (rk2.GetSubKeyNames().Length == 0)
						{
							Log("Removing registry key " + rk2.Name + "...");
							Registry.LocalMachine.DeleteSubKey(REG_KEY_DALVAVIA);
							Log(" OK");
						}
						else
						{
							Log("Keeping registry key " + rk2.Name + " as it is not empty");
						}
					}
				}
				catch (Exception ex)
				{
					Log(" *Failed to remove registry key: " + ex.ToString());
				}

				result = true;
				return result;
			}
			catch (Exception ex)
			{
				Log("!" + ex.ToString());
				return result;
			}
			finally
			{
				Log("---Install64.Uninstall END (" + result.ToString() + ")---");
			}
		}
	}
}
