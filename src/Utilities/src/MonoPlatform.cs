using System;
using System.Collections.Generic;
using System.IO;

namespace Welnevia.Utilities.MonoPlatform
{
	public static class MonoExecutables
	{
		public const string KickStartProcessName = "KickStart";
		public const string MonoInstallLocation = "/usr/bin/";
		public const string MarconiMonoExecutable = "mono";
	}

	public class MProcess
	{
		public int Id;
	}

	// The running mono programs of one name: "mono .../KickStart.exe" is named "KickStart".
	public class MonoProcess
	{
		private string name;

		public MonoProcess (string name)
		{
			this.name = name;
		}

		public List<MProcess> Processes {
			get {
				List<MProcess> found = new List<MProcess> ();
				if (String.IsNullOrEmpty (name))
					return found;
				foreach (string dir in Directory.GetDirectories ("/proc")) {
					int id;
					// Only numeric /proc entries are processes; others, such as "self" or "sys",
					// are skipped.
					if (!Int32.TryParse (Path.GetFileName (dir), out id))
						continue;
					if (ProgramName (dir + "/cmdline") == name)
						found.Add (new MProcess { Id = id });
				}
				return found;
			}
		}

		// The assembly's file name without ".exe" when the process is a mono runtime, else null.
		private static string ProgramName (string cmdline)
		{
			string[] words;
			try {
				words = File.ReadAllText (cmdline).Split ('\0');
			} catch (Exception) {
				return null; // the process has ended
			}
			// Only the first word is checked, so any runtime file name starting with "mono"
			// counts.
			if (!Path.GetFileName (words [0]).StartsWith ("mono"))
				return null;
			for (int i = 1; i < words.Length; i++) {
				// Empty words come from the trailing NUL; the first non-option word is the
				// assembly.
				if (words [i] != "" && !words [i].StartsWith ("-")) {
					string file = Path.GetFileName (words [i]);
					// "/opt/KickStart.exe" gives "KickStart"; a name without ".exe" is kept whole.
					return file.EndsWith (".exe") ? file.Substring (0, file.Length - 4) : file;
				}
			}
			return null;
		}
	}
}
