/*
 * Tests that run the built Install64.exe under mono as a child process, each in a fresh temporary
 * root that holds its own registry folder and source and destination folders. Run passes the
 * arguments and returns everything the program printed. The tests then check that output, the
 * copied files, the values.xml that records installed paths, and the log. Uninstall tests install
 * first in the same root, because removal works from what the install recorded. Dispose deletes
 * the root after each test.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Install64.Tests
{
	// Starts the built Install64.exe under mono, the way the installer starts it,
	// with a registry folder (MONO_REGISTRY_PATH) and temporary folders of its own.
	public class Install64Tests : IDisposable
	{
		/// <summary>
		/// From a test output folder such as .../bin/Debug/net8.0/, five levels up reach the
		/// repository root, and the parent folder name (Debug) picks the same configuration:
		/// src/Install64/bin/Debug/net48/Install64.exe.
		/// </summary>
		private static readonly string Exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
			"../../../../../src/Install64/bin", new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net48/Install64.exe"));

		private readonly string mRoot = Directory.CreateTempSubdirectory("install64-").FullName;
		private string Reg => Path.Combine(mRoot, "reg");
		/// <summary>
		/// Install64 writes the installed file paths here under the private registry, as string
		/// elements.
		/// </summary>
		private string CspValues => Path.Combine(Reg, "LocalMachine/software/dalvavia/cspinstaller/values.xml");

		public void Dispose()
		{
			Directory.Delete(mRoot, true);
		}

		private string Run(params string[] args)
		{
			ProcessStartInfo psi = new ProcessStartInfo("mono") { RedirectStandardInput = true, RedirectStandardOutput = true };
			psi.ArgumentList.Add(Exe);
			foreach (string a in args)
				psi.ArgumentList.Add(a);
			psi.Environment["MONO_REGISTRY_PATH"] = Reg;
			using (Process p = Process.Start(psi))
			{
				// Closing input means the program cannot block waiting for a key press. Reading
				// all output before WaitForExit keeps a full pipe from stalling the child.
				p.StandardInput.Close();
				string output = p.StandardOutput.ReadToEnd();
				Assert.True(p.WaitForExit(60000), "Install64 did not exit");
				return output;
			}
		}

		private string Folder(string name, params string[] files)
		{
			string dir = Directory.CreateDirectory(Path.Combine(mRoot, name)).FullName;
			foreach (string f in files)
				File.WriteAllText(Path.Combine(dir, f), "content of " + f);
			return dir;
		}

		[Fact]
		public void NoArguments_PrintsUsage()
		{
			Assert.Contains("!No parameters. Use \"/install <srcpath><dstpath>\" or \"/uninstall\"", Run());
		}

		[Fact]
		public void Install_CopiesEveryFile_RecordsThem_AndAppendsToLog()
		{
			string src = Folder("src", "a.txt", "b.dll");
			string dst = Folder("dst");
			string log = Path.Combine(mRoot, "install.log");
			// The log must already exist; the test checks that START and END markers are appended
			// to it.
			File.WriteAllText(log, "");

			string output = Run("/install", src, dst, "-log", log);

			Assert.Contains("Total files: 2 (2 succeeded, 0 failed)", output);
			string recorded = File.ReadAllText(CspValues);
			foreach (string f in new[] { "a.txt", "b.dll" })
			{
				Assert.Equal("content of " + f, File.ReadAllText(Path.Combine(dst, f)));
				Assert.Contains("<string>" + Path.Combine(dst, f) + "</string>", recorded);
			}
			string logText = File.ReadAllText(log);
			Assert.Contains("; ---Install64.Install START---", logText);
			Assert.Contains("; ---Install64.Install END (True)---", logText);
		}

		[Fact]
		public void Install_ResolvesAppDirFromRegistry()
		{
			string app = Folder("app");
			Folder("app/lib", "x.dll");
			string dst = Folder("dst");
			// The InstallDir value under this key replaces [APPDIR] in the source argument, so
			// [APPDIR]/lib becomes app/lib.
			string key = Directory.CreateDirectory(Path.Combine(Reg, "LocalMachine/software/wow6432node/dalvavia/long-term docs signer")).FullName;
			File.WriteAllText(Path.Combine(key, "values.xml"),
				"<values><value name=\"InstallDir\" type=\"string\">" + app + "</value></values>");

			Run("/i", "[APPDIR]/lib", dst);

			Assert.Equal("content of x.dll", File.ReadAllText(Path.Combine(dst, "x.dll")));
		}

		[Fact]
		public void Uninstall_RemovesRecordedFilesAndKeys()
		{
			string dst = Folder("dst");
			Run("/install", Folder("src", "a.txt", "b.dll"), dst);
			// This file was not recorded by the install, so uninstall must leave it.
			File.WriteAllText(Path.Combine(dst, "other.txt"), "not ours");

			Run("/uninstall");

			Assert.Equal(new[] { Path.Combine(dst, "other.txt") }, Directory.GetFiles(dst));
			// After every recorded file is removed, the whole vendor key goes too.
			Assert.False(Directory.Exists(Path.Combine(Reg, "LocalMachine/software/dalvavia")));
		}

		[Fact]
		public void BadArguments_AreRefused()
		{
			string dst = Folder("dst");
			Assert.Contains("!Unknown action: '/remove", Run("/remove"));
			Assert.Contains("!Not enough parameters for INSTALL", Run("/install", Folder("src", "a.txt")));
			Assert.Contains("! Source directory does not exist", Run("/i", Path.Combine(mRoot, "none"), dst));
			Assert.Contains("! Destination directory does not exist", Run("/i", Path.Combine(mRoot, "src"), Path.Combine(mRoot, "none")));
			// None of the refused runs may copy a file or write the registry.
			Assert.Empty(Directory.GetFiles(dst));
			Assert.False(File.Exists(CspValues));
		}

		[Fact]
		public void Uninstall_KeepsKeyWhenARecordedFileCannotBeRemoved()
		{
			string dst = Folder("dst");
			Run("/install", Folder("src", "a.txt", "b.dll"), dst);
			File.Delete(Path.Combine(dst, "a.txt"));
			// A directory with the recorded name makes deleting that entry fail, while b.dll is
			// still removed.
			Directory.CreateDirectory(Path.Combine(dst, "a.txt"));

			string output = Run("/u");

			Assert.Contains("Total files: 2 (1 succeded, 1 failed)", output);
			Assert.False(File.Exists(Path.Combine(dst, "b.dll")));
			Assert.True(File.Exists(CspValues));
		}
	}
}
