/*
 * Waits until the listed programs and any other KickStart process have exited, then copies every
 * file under its own folder into that folder with its "updates" segment removed. Existing files
 * are backed up first. A 2.5-second timer polls on a timer thread, and all widget changes are
 * passed to the GTK thread through Application.Invoke. The copy loop runs synchronously on the GTK
 * thread and pumps pending events after each status update so the progress stays visible. Main
 * reads Waiting after the run loop ends to decide whether to start the target.
 */
using System;
using Gtk;
using System.Timers;
using Welnevia.Utilities;
using Welnevia.Utilities.MonoPlatform;
using System.Diagnostics;
using System.IO;
using System.Reflection;

public class MainWindow: Gtk.Window
{	
	/// <summary>
	/// Each entry is a process name taken from the '?'-separated check argument. The window waits
	/// while any of these is running.
	/// </summary>
	private string[] BlockNames;
	
	private Gtk.VBox vbox2;
	private Gtk.ScrolledWindow scrWaiting;
	private Gtk.TreeView treWaiting;
	private Gtk.HBox hbox1;
	private Gtk.VBox vbox1;
	private Gtk.Label lblStatus;
	private Gtk.ProgressBar prgStatus;
	private Gtk.Button btnDone;
	
	private string FromDir = "";
	private string ToDir = "";
	private string BackupDir = "";
	
	private bool AllDone = false;
	private Process self = Process.GetCurrentProcess();
	
	/// <summary>
	/// Stays true only while polling. If the window is closed during that time, it is still true
	/// when Main checks it, and Main does not launch the target.
	/// </summary>
	public bool Waiting = false;
	private System.Timers.Timer UpdateTimer = new System.Timers.Timer ();

	public bool Skip = false;
	public string ExeTarget = "";
	public string ExeName = "";
	public string ExeCheck = "";
	public MainWindow (bool skip, string eTarget, string eName, string eCheck) : 
			base (Gtk.WindowType.Toplevel)
	{
		// Build creates the widgets, so it must run before the visibility changes and the tree
		// setup below.
		this.Build ();
		ExeTarget = eTarget;
		ExeName = eName;
		ExeCheck = eCheck;
		BlockNames = eCheck.Split('?');
		Skip = skip;
		
		FromDir = System.IO.Path.GetDirectoryName (Assembly.GetExecutingAssembly ().Location.Replace ("[Unknown]", ""));
		// For example, "/opt/app/updates" gives "/opt/app" as the destination and
		// "/opt/app/backups" as the backup folder.
		ToDir   = FromDir.Replace ("/updates", "").Replace ("\\updates", "");
		BackupDir = ToDir + "/backups";
		
		lblStatus.Visible = false;
		prgStatus.Visible = false;
		btnDone.Visible = false;

		CellRendererText text = new CellRendererText ();
		treWaiting.AppendColumn ("Applcation Name", text, "text", 0);
		// Both columns share one renderer, reading column 0 and column 1 of the two-string model.
		treWaiting.AppendColumn ("Process ID", text, "text", 1);		

		treWaiting.Model = new ListStore (typeof(string), typeof(string));
		
		UpdateTimer.Interval = 2500;
		// Elapsed runs off the GTK thread, so disposing the timer and starting the copy are queued
		// onto it. The timer keeps firing every interval until it is disposed.
		UpdateTimer.Elapsed += delegate(object sender, ElapsedEventArgs e) {
			if (UpdateWaiting () == 0) {
				Application.Invoke (delegate(object a, EventArgs l) {
					UpdateTimer.Dispose ();
					Waiting = false;
					StartUpdates();
				});
			}
		};
		// This first check is synchronous. If nothing is blocking, the copy starts inside the
		// constructor before the run loop begins.
		if (UpdateWaiting () != 0) {
			Waiting = true;
			lblStatus.Visible = false;
			prgStatus.Visible = false;
			btnDone.Visible = false;
			SetSizeRequest (400, 100);
			SetPosition (Gtk.WindowPosition.CenterAlways);
			SizeRequest ();
			Present ();
			Title = "KickStart ... waiting applications to exit";
			UpdateTimer.Start ();
		} else
			StartUpdates ();
		Present ();
	}

	private int UpdateWaiting ()
	{
		// A fresh store is built on each poll and swapped into the view on the GTK thread, so the
		// bound model is never changed from the timer thread.
		ListStore ls = new ListStore (typeof(string), typeof(string));
		int count = 0;
		
		foreach (string progname in BlockNames) {
			MonoProcess running = new MonoProcess (progname);
			foreach (MProcess p in running.Processes)
			{
				ls.AppendValues (progname, p.Id.ToString ());
				count++;
			}
		}
		// Other KickStart instances count as blockers, but this process is excluded by comparing
		// process ids.
		MonoProcess kickStarts = new MonoProcess (MonoExecutables.KickStartProcessName);
		foreach (MProcess p in kickStarts.Processes)
		{
			if (p.Id != self.Id) {
				ls.AppendValues ("KickStart", p.Id.ToString ());
				count++;
			}
		}
		
		// The swap is only queued, so the count returned here can reach the caller before the view
		// shows the new list.
		Application.Invoke (delegate(object a, EventArgs e) {
			treWaiting.Model = ls;
		});
		return count;
	}

	private void StartUpdates ()
	{
		Title = "KickStart ... Updating Software";
		scrWaiting.Visible = false;
		lblStatus.Visible = true;
		prgStatus.Visible = true;
		SetSizeRequest (600, 50);
		SetPosition (Gtk.WindowPosition.CenterAlways);
		SizeRequest ();
		Present ();
		
		// Drains pending events so the resized window is drawn before the long copy loop blocks
		// the thread.
		while (Application.EventsPending ()) {
			Application.RunIteration ();
		}
		SetText ("<b>Getting file information ...</b>", 0, 1);
		DirectoryInfo workdir = new DirectoryInfo (System.IO.Path.GetDirectoryName (Assembly.GetExecutingAssembly ().Location.Replace ("[Unknown]", "")));
		// The maximum is the file count plus one, which leaves room for the first status step.
		SetText ("<b>Processing file ...</b>", 0, workdir.GetFiles ("*.*", SearchOption.AllDirectories).Length + 1);
		int ccount = 0;
		// The backup folder is emptied and recreated on each run, so it holds only the files
		// replaced by this run.
		if (Directory.Exists (BackupDir))
			Directory.Delete (BackupDir, true);
		Directory.CreateDirectory (BackupDir);
		foreach (FileInfo file in workdir.GetFiles ("*.*", SearchOption.AllDirectories))
		{
			SetText ("<b>Processing file ...</b> "+file.Name, ccount + 1, workdir.GetFiles ("*.*", SearchOption.AllDirectories).Length);
			// Files whose names start with a dot are skipped but still counted toward progress.
			if (!file.Name.StartsWith (".")) {
				// Paths are mapped by replacing FromDir as a string. For example,
				// "/opt/app/updates/lib/a.dll" maps to "/opt/app/lib/a.dll" for the target and to
				// "/opt/app/backups/lib/a.dll" for the backup.
				if (File.Exists(file.FullName.Replace (FromDir, ToDir))) {
					if (!Directory.Exists (System.IO.Path.GetDirectoryName (file.FullName.Replace (FromDir, BackupDir))))
						Directory.CreateDirectory (System.IO.Path.GetDirectoryName (file.FullName.Replace (FromDir, BackupDir)));
					// The backup folder was recreated empty above, so this copy without overwrite
					// does not meet an existing file.
					File.Copy (file.FullName.Replace (FromDir, ToDir), file.FullName.Replace (FromDir, BackupDir));
				}
				if (!Directory.Exists (System.IO.Path.GetDirectoryName (file.FullName.Replace (FromDir, ToDir))))
					Directory.CreateDirectory (System.IO.Path.GetDirectoryName (file.FullName.Replace (FromDir, ToDir)));
				// Deleting first lets the copy below run without overwrite. File.Delete does
				// nothing when the file is absent.
				File.Delete (file.FullName.Replace (FromDir, ToDir));
				File.Copy (file.FullName, file.FullName.Replace (FromDir, ToDir));
				// On Unix, copied .exe files get the execute bit through chmod, with quotes in the
				// path escaped. The chmod process is started and not waited on.
				if (file.FullName.ToLower().EndsWith (".exe") && Environment.OSVersion.Platform == PlatformID.Unix) {
					Process.Start (new ProcessStartInfo (
						"chmod", 
						"+x \""+file.FullName.Replace (FromDir, ToDir).Replace ("\"", "\\\"")+"\"") { 
							RedirectStandardOutput = true, 
							UseShellExecute = false, 
							CreateNoWindow = true, 
							WindowStyle = ProcessWindowStyle.Hidden
						});
				}
			}
			ccount++;
		}
		// These marker files are relative to the current directory, which Main sets to this
		// program's folder before the window opens.
		File.Delete(".downloaded");
		File.Create(".installed");
		// SetText recognises this exact text and switches to the completion view.
		SetText ("<b>Update Complete</b>", ccount, ccount);
		Application.Invoke (delegate(object a, EventArgs e) {
			// With -AUTOOK, pressing Done triggers its Pressed handler, which quits the run loop
			// without user input.
			if (Skip) {
				this.btnDone.Press();	
			}
		});
	}
	

	/// <summary>
	/// Queues the label and bar update, then pumps events so the change appears while the caller
	/// keeps the GTK thread busy.
	/// </summary>
	private void SetText (string text, int pos, int maxpos)
	{
		Application.Invoke (delegate(object a, EventArgs e) {
			this.lblStatus.Markup = text;
			
			// After this branch, the fraction lines below still run and set the bar text to "pos
			// of maxpos".
			if (text == "<b>Update Complete</b>") {
				this.btnDone.Visible = true;
				Log.Warning("You can now start"+ExeName);
				Log.Warning("You can now start"+ExeCheck);
				Log.Warning("You can now start"+ExeTarget);
				this.lblStatus.Markup = "<b>Update complete</b> ... You can now start "+ExeName;
				this.prgStatus.Text = "";
				this.prgStatus.Fraction = 1;
			}
			
			// The ratio is clamped to the range 0 to 1. For example, pos 5 and maxpos 4 give 1.25,
			// which becomes 1.
			double fraction = (double)pos / maxpos;
			if (fraction > 1) {
				fraction = 1;
			}
			if (fraction < 0) {
				fraction = 0;
			}
			this.prgStatus.Fraction = fraction;
			this.prgStatus.Text = pos.ToString ()+" of "+maxpos.ToString ();
			Present();
		});
		while (Application.EventsPending ()) {
			Application.RunIteration ();
		}
	}
	

	protected void OnDeleteEvent (object sender, DeleteEventArgs a)
	{
		// Closing while waiting stops polling and sets AllDone, so the check below then sets
		// RetVal to true.
		if (Waiting) {
			UpdateTimer.Dispose ();
			AllDone = true;
			Application.Quit ();
		}
		
		if (AllDone == false) {
			a.RetVal = false;
			Application.Quit ();
		} else
			a.RetVal = true;
	}

	protected virtual void OnBtnDoneActivated (object sender, System.EventArgs e)
	{
		Application.Quit ();
	}

	protected virtual void OnBtnDonePressed (object sender, System.EventArgs e)
	{
		Application.Quit ();
	}

	/// <summary>
	/// Builds the widget tree: a scrolled process list on top, and below it a row holding the
	/// status label, the progress bar and the Done button. It shows all children, then the window,
	/// and connects the handlers last.
	/// </summary>
	protected virtual void Build ()
	{
		Stetic.Gui.Initialize (this);
		// Widget MainWindow
		this.WidthRequest = 300;
		this.Name = "MainWindow";
		this.Title = Mono.Unix.Catalog.GetString ("KickStart");
		this.WindowPosition = Gtk.WindowPosition.Center;
		this.Resizable = false;
		this.AllowGrow = false;
		this.Gravity = Gdk.Gravity.Center;
		// Container child MainWindow
		this.vbox2 = new Gtk.VBox ();
		this.vbox2.Name = "vbox2";
		this.vbox2.Spacing = 6;
		// Container child vbox2
		this.scrWaiting = new Gtk.ScrolledWindow ();
		this.scrWaiting.Name = "scrWaiting";
		this.scrWaiting.ShadowType = Gtk.ShadowType.In;
		// Container child scrWaiting
		this.treWaiting = new Gtk.TreeView ();
		this.treWaiting.CanFocus = true;
		this.treWaiting.Name = "treWaiting";
		this.scrWaiting.Add (this.treWaiting);
		this.vbox2.Add (this.scrWaiting);
		Gtk.Box.BoxChild scrWaitingChild = (Gtk.Box.BoxChild)this.vbox2 [this.scrWaiting];
		scrWaitingChild.Position = 0;
		// Container child vbox2
		this.hbox1 = new Gtk.HBox ();
		this.hbox1.Name = "hbox1";
		this.hbox1.Spacing = 6;
		// Container child hbox1
		this.vbox1 = new Gtk.VBox ();
		this.vbox1.Name = "vbox1";
		this.vbox1.Spacing = 6;
		// Container child vbox1
		this.lblStatus = new Gtk.Label ();
		this.lblStatus.Name = "lblStatus";
		this.lblStatus.Xalign = 0F;
		this.lblStatus.Yalign = 0F;
		this.lblStatus.LabelProp = Mono.Unix.Catalog.GetString ("Updating");
		this.lblStatus.UseMarkup = true;
		this.lblStatus.Wrap = true;
		this.vbox1.Add (this.lblStatus);
		Gtk.Box.BoxChild lblStatusChild = (Gtk.Box.BoxChild)this.vbox1 [this.lblStatus];
		lblStatusChild.Position = 0;
		// Container child vbox1
		this.prgStatus = new Gtk.ProgressBar ();
		this.prgStatus.Name = "prgStatus";
		this.vbox1.Add (this.prgStatus);
		Gtk.Box.BoxChild prgStatusChild = (Gtk.Box.BoxChild)this.vbox1 [this.prgStatus];
		prgStatusChild.Position = 1;
		prgStatusChild.Expand = false;
		prgStatusChild.Fill = false;
		this.hbox1.Add (this.vbox1);
		Gtk.Box.BoxChild vbox1Child = (Gtk.Box.BoxChild)this.hbox1 [this.vbox1];
		vbox1Child.Position = 0;
		// Container child hbox1
		this.btnDone = new Gtk.Button ();
		this.btnDone.CanFocus = true;
		this.btnDone.Name = "btnDone";
		this.btnDone.UseUnderline = true;
		// Container child btnDone
		Gtk.Alignment btnDoneAlignment = new Gtk.Alignment (0.5F, 0.5F, 0F, 0F);
		Gtk.HBox btnDoneBox = new Gtk.HBox ();
		btnDoneBox.Spacing = 2;
		Gtk.Image btnDoneImage = new Gtk.Image ();
		// The icon goes through the IconLoader fallbacks, so a missing "gtk-ok" still gives an
		// image.
		btnDoneImage.Pixbuf = Stetic.IconLoader.LoadIcon (this, "gtk-ok", Gtk.IconSize.Button);
		btnDoneBox.Add (btnDoneImage);
		Gtk.Label btnDoneLabel = new Gtk.Label ();
		btnDoneLabel.LabelProp = Mono.Unix.Catalog.GetString ("Done");
		btnDoneLabel.UseUnderline = true;
		btnDoneBox.Add (btnDoneLabel);
		btnDoneAlignment.Add (btnDoneBox);
		this.btnDone.Add (btnDoneAlignment);
		this.hbox1.Add (this.btnDone);
		Gtk.Box.BoxChild btnDoneChild = (Gtk.Box.BoxChild)this.hbox1 [this.btnDone];
		btnDoneChild.Position = 1;
		btnDoneChild.Expand = false;
		btnDoneChild.Fill = false;
		this.vbox2.Add (this.hbox1);
		Gtk.Box.BoxChild hbox1Child = (Gtk.Box.BoxChild)this.vbox2 [this.hbox1];
		hbox1Child.Position = 1;
		hbox1Child.Expand = false;
		hbox1Child.Fill = false;
		this.Add (this.vbox2);
		// ShowAll makes every child visible. The constructor then hides the status widgets again
		// after Build returns.
		if (this.Child != null) {
			this.Child.ShowAll ();
		}
		this.DefaultWidth = 499;
		this.DefaultHeight = 145;
		this.Show ();
		this.DeleteEvent += new Gtk.DeleteEventHandler (this.OnDeleteEvent);
		this.btnDone.Activated += new System.EventHandler (this.OnBtnDoneActivated);
		this.btnDone.Pressed += new System.EventHandler (this.OnBtnDonePressed);
	}
}
