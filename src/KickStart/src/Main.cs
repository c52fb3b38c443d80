/*
 * Entry point that switches to its own folder and exits if another KickStart process is running.
 * It reads -AUTOOK, -ET=, -EC= and -EN= from the arguments and refuses to run from the target's
 * own folder. It then runs the update window and afterwards, from the parent folder, launches the
 * target through Mono unless the window was closed while still waiting.
 */
using System;
using Gtk;
using Welnevia.Utilities;
using System.Diagnostics;
using Welnevia.Utilities.MonoPlatform;
using System.IO;
using System.Reflection;

namespace KickStart
{
	class MainClass
	{

		public static void Main (string[] args)
		{
			bool skip=false;
			
			try {
				System.IO.Directory.SetCurrentDirectory (Path.GetDirectoryName (Assembly.GetExecutingAssembly ().Location.Replace ("[Unknown]", "")));
				Log.Filename = "";
			} catch (System.Exception ex) {
				Log.Error (ex.Message);
			}
			MonoProcess kickStarts = new MonoProcess (MonoExecutables.KickStartProcessName);
			Process self = Process.GetCurrentProcess();
			foreach (MProcess p in kickStarts.Processes)
			{
				if (p.Id != self.Id) {
					Log.Error ("Found another instance for KickStart (Process ID : "+p.Id+")");
					return;
				}
			}
			
			
			string etarget="", echeck="", ename="";
			
			foreach (string arg in args)
			{
				if (arg == "-AUTOOK") {
					skip = true;
				}
				if (arg.Contains ("-ET=")) {
					// Every recognised prefix is four characters long. For example, "-ET=App.exe"
					// gives "App.exe".
					etarget = arg.Substring(4, arg.Length - 4);
				}
				if (arg.Contains ("-EC=")) {
					echeck = arg.Substring(4, arg.Length - 4);	
				}
				if (arg.Contains ("-EN=")) {
					ename = arg.Substring(4, arg.Length - 4);
				}
			}
			

			// With a target of "App.exe", a program folder ending in "/App" is rejected.
			if (Path.GetDirectoryName (Assembly.GetExecutingAssembly ().Location.Replace ("[Unknown]", ""))
					.EndsWith ("/"+etarget.Replace (".exe", ""))) {
				Log.Error ("Can not Execute from the Marconi folder");
				return;
			}
			
			Application.Init ();
			MainWindow win = new MainWindow (skip, etarget, ename, echeck);
			win.Show ();
			
			Application.Run ();


			try {
				// The target is started from the parent folder, which is where the update copied
				// its files.
				System.IO.Directory.SetCurrentDirectory (Path.GetDirectoryName (Assembly.GetExecutingAssembly ().Location.Replace ("[Unknown]", "")) + "/../");
			} catch (System.Exception ex) {
				Log.Error (ex.Message);
			}

			// Waiting is false once the copy has started, so the target runs only after an update
			// pass.
			if (win.Waiting == false) {
				Process.Start(MonoExecutables.MonoInstallLocation+MonoExecutables.MarconiMonoExecutable, etarget);
			}
		}
	}
}
