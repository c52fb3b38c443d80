/*
 * Integration tests that run the built KickStart.exe under mono against a fresh temporary
 * application folder, then check the installed files, the marker files and the collected output.
 * Stage creates the per-test state (tmp, app, started, output) and Stop ends every started process
 * and deletes the folder. KickStart adds the common arguments and gathers both output streams into
 * output. Close acts as a window manager over X11, so the tests need a display.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Mono.Unix;
using Mono.Unix.Native;
using NUnit.Framework;
using Welnevia.Utilities;
using Welnevia.Utilities.MonoPlatform;

// Each test runs the built KickStart.exe from a scratch <tmp>/App/updates/, as Marconi starts it.
[TestFixture]
public class KickStartTests
{
	/// <summary>
	/// The folder above the test assembly's base directory; Stage copies from its bin and stubs
	/// folders.
	/// </summary>
	static readonly string Top = Path.GetFullPath (AppDomain.CurrentDomain.BaseDirectory + "/..");
	string tmp, app;
	List<Process> started;
	StringBuilder output;

	[SetUp]
	public void Stage ()
	{
		// A GUID name keeps each test's files apart, so Stop deletes only this test's tree.
		tmp = Path.Combine (Path.GetTempPath (), Guid.NewGuid ().ToString ());
		app = tmp + "/App";
		started = new List<Process> ();
		output = new StringBuilder ();
		Directory.CreateDirectory (app + "/updates");
		foreach (string file in Directory.GetFiles (Top + "/bin"))
			File.Copy (file, app + "/updates/" + Path.GetFileName (file));
		File.Copy (Top + "/stubs/Marconi.exe", app + "/Marconi.exe");
		// a.txt is "new" in updates and "old" installed, so its content shows whether the update
		// was copied and whether the backup kept the old file.
		File.WriteAllText (app + "/updates/.downloaded", "");
		File.WriteAllText (app + "/updates/a.txt", "new");
		File.WriteAllText (app + "/a.txt", "old");
	}

	[TearDown]
	public void Stop ()
	{
		foreach (Process p in started) {
			// Closing its input also ends the Marconi stand-in that a KickStart started.
			p.StandardInput.Close ();
			if (!p.HasExited)
				p.Kill ();
		}
		// Until gives up after about 10 seconds and its result is ignored, so the delete still
		// runs if a Marconi lingers.
		Until (() => new MonoProcess ("Marconi").Processes.Count == 0);
		Directory.Delete (tmp, true);
	}

	[Test]
	public void InstallsTheUpdateAndStartsTheTarget ()
	{
		// b.exe must come out executable, and sub/c.txt needs a folder that does not yet exist in
		// App.
		File.WriteAllText (app + "/updates/b.exe", "tool");
		Directory.CreateDirectory (app + "/updates/sub");
		File.WriteAllText (app + "/updates/sub/c.txt", "in a new folder");
		Process kick = KickStart ("-EC=Marconi -AUTOOK");
		Assert.IsTrue (kick.WaitForExit (30000));
		Assert.AreEqual ("new", File.ReadAllText (app + "/a.txt"));
		Assert.AreEqual ("old", File.ReadAllText (app + "/backups/a.txt"));
		Assert.AreEqual ("in a new folder", File.ReadAllText (app + "/sub/c.txt"));
		Assert.IsFalse (File.Exists (app + "/updates/.downloaded"));
		Assert.IsTrue (File.Exists (app + "/updates/.installed"));
		Assert.IsTrue (Until (() => new UnixFileInfo (app + "/b.exe").CanAccess (AccessModes.X_OK)));
		Assert.IsTrue (Until (() => Output.Contains ("Marconi started in " + app)));
	}

	[Test]
	public void WaitsUntilTheNamedProgramsExit ()
	{
		Process marconi = Start ("Marconi.exe", "");
		// The -EC value holds two names joined by '?'; a running Marconi must keep KickStart
		// waiting without touching a.txt for 4 seconds.
		Process kick = KickStart ("-EC=Other?Marconi -AUTOOK");
		Thread.Sleep (4000);
		Assert.IsFalse (kick.HasExited);
		Assert.AreEqual ("old", File.ReadAllText (app + "/a.txt"));
		marconi.StandardInput.Close ();
		Assert.IsTrue (kick.WaitForExit (15000));
		Assert.AreEqual ("new", File.ReadAllText (app + "/a.txt"));
	}

	[Test]
	public void ClosingWhileWaitingCancels ()
	{
		Start ("Marconi.exe", "");
		Process kick = KickStart ("-EC=Marconi -AUTOOK");
		Thread.Sleep (3000);
		Close ();
		Assert.IsTrue (kick.WaitForExit (10000));
		// The extra wait gives a late Marconi time to appear before the test checks that none
		// started and nothing was installed.
		Thread.Sleep (2000);
		Assert.IsFalse (Output.Contains ("Marconi started"));
		Assert.AreEqual ("old", File.ReadAllText (app + "/a.txt"));
		Assert.IsTrue (File.Exists (app + "/updates/.downloaded"));
	}

	[Test]
	public void ClosingTheFinishedWindowStartsTheTarget ()
	{
		// Without -AUTOOK the test waits for .installed and expects the closed window, not
		// KickStart alone, to end the run and start Marconi.
		Process kick = KickStart ("-EC=Marconi");
		Assert.IsTrue (Until (() => File.Exists (app + "/updates/.installed")));
		Thread.Sleep (1000);
		Close ();
		Assert.IsTrue (kick.WaitForExit (10000));
		Assert.IsTrue (Until (() => Output.Contains ("Marconi started in " + app)));
	}

	[Test]
	public void EndsWhenAnotherKickStartRuns ()
	{
		KickStart ("-EC=Marconi");
		Assert.IsTrue (Until (() => File.Exists (app + "/updates/.installed")));
		Assert.IsTrue (KickStart ("-EC=Marconi").WaitForExit (10000));
		// started[0] is the first KickStart, since Start appends processes in launch order.
		Assert.IsTrue (Until (() => Output.Contains ("Found another instance for KickStart (Process ID : " + started [0].Id + ")")));
	}

	[Test]
	public void RefusesToRunFromTheTargetFolder ()
	{
		string dir = tmp + "/Marconi";
		// Running from a folder named after the target must fail with the error, leave .downloaded
		// and make no backups.
		Directory.Move (app + "/updates", dir);
		Process kick = KickStart ("-AUTOOK", dir + "/KickStart.exe");
		Assert.IsTrue (kick.WaitForExit (10000));
		Assert.IsTrue (Until (() => Output.Contains ("[Error] Can not Execute from the Marconi folder")));
		Assert.IsTrue (File.Exists (dir + "/.downloaded"));
		Assert.IsFalse (Directory.Exists (dir + "/backups"));
	}

	[Test]
	public void LogAppendsToItsFile ()
	{
		Log.Filename = tmp + "/log";
		Log.Error ("disk full");
		Log.Warning ("slow");
		// Filename is static, so it is reset so later log lines from other tests do not reach this
		// file; the "\n" in the expected text assumes Environment.NewLine is "\n".
		Log.Filename = "";
		Assert.AreEqual ("[Error] disk full\n[Warning] slow\n", File.ReadAllText (tmp + "/log"));
	}

	string Output {
		// The data handlers append on reader threads while the test thread reads, so both sides
		// lock the builder.
		get { lock (output) return output.ToString (); }
	}

	Process KickStart (string args, string exe = null)
	{
		// Every run gets -ET=Marconi.exe -EN=Marconi ahead of the test's own arguments; standard
		// output and error both go into the one builder.
		Process p = Start (exe ?? app + "/updates/KickStart.exe", "-ET=Marconi.exe -EN=Marconi " + args);
		DataReceivedEventHandler keep = (sender, e) => { lock (output) output.AppendLine (e.Data); };
		p.OutputDataReceived += keep;
		p.ErrorDataReceived += keep;
		p.BeginOutputReadLine ();
		p.BeginErrorReadLine ();
		return p;
	}

	Process Start (string exe, string args)
	{
		// Input is redirected so Stop can end a process by closing it; the working directory is
		// App for every process.
		Process p = Process.Start (new ProcessStartInfo ("mono", exe + " " + args) {
			WorkingDirectory = app, UseShellExecute = false, RedirectStandardInput = true,
			RedirectStandardOutput = true, RedirectStandardError = true });
		started.Add (p);
		return p;
	}

	static bool Until (Func<bool> done)
	{
		// Polls up to 100 times, 100 ms apart, about 10 seconds, then checks once more so the
		// result reflects the final state.
		for (int i = 0; i < 100 && !done (); i++)
			Thread.Sleep (100);
		return done ();
	}

	[DllImport ("libX11.so.6")] static extern IntPtr XOpenDisplay (string name);
	[DllImport ("libX11.so.6")] static extern IntPtr XDefaultRootWindow (IntPtr display);
	[DllImport ("libX11.so.6")] static extern int XQueryTree (IntPtr display, IntPtr w, out IntPtr root, out IntPtr parent, out IntPtr children, out int count);
	[DllImport ("libX11.so.6")] static extern int XFetchName (IntPtr display, IntPtr w, out IntPtr name);
	[DllImport ("libX11.so.6")] static extern IntPtr XInternAtom (IntPtr display, string name, bool onlyIfExists);
	[DllImport ("libX11.so.6")] static extern int XSendEvent (IntPtr display, IntPtr w, bool propagate, IntPtr mask, long[] xevent);
	[DllImport ("libX11.so.6")] static extern int XCloseDisplay (IntPtr display);

	// Sends KickStart's window the WM_DELETE_WINDOW message that a window manager's close button sends.
	static void Close ()
	{
		IntPtr display = XOpenDisplay (null), root, parent, children, name;
		int count;
		// Only top-level windows are examined; XFetchName returns 0 for a window with no name,
		// which is skipped.
		XQueryTree (display, XDefaultRootWindow (display), out root, out parent, out children, out count);
		for (int i = 0; i < count; i++) {
			// children is a native array of window ids, read one pointer-size entry at a time.
			IntPtr w = Marshal.ReadIntPtr (children, i * IntPtr.Size);
			if (XFetchName (display, w, out name) == 0 || !Marshal.PtrToStringAnsi (name).StartsWith ("KickStart"))
				continue;
			long[] message = new long [24]; // XClientMessageEvent: type, serial, send_event, display, window, message_type, format, data
			message [0] = 33; // ClientMessage
			message [4] = (long)w;
			message [5] = (long)XInternAtom (display, "WM_PROTOCOLS", false);
			// Format 32 makes data a list of longs, whose first entry carries the WM_DELETE_WINDOW
			// atom.
			message [6] = 32;
			message [7] = (long)XInternAtom (display, "WM_DELETE_WINDOW", false);
			// With propagate false and an empty mask, the event goes to the client that created
			// the window.
			XSendEvent (display, w, false, IntPtr.Zero, message);
		}
		XCloseDisplay (display);
	}
}
