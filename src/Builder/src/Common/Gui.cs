/*
 * Provides the GUI helpers that the generated window code calls. Initialize only sets a one-time
 * flag. LoadIcon falls back from the stock icon to the icon theme, then to the missing-image icon,
 * and finally to a drawn placeholder. GetActionGroup resolves a type to its full name and returns
 * null.
 */
using System;
using Gtk;
using System.Reflection;
using System.Resources;

namespace Stetic
{
	internal class Gui
	{
		static bool initialized = false;

		internal static void Initialize (Widget iconRenderer)
		{
			if (!initialized) {
				initialized = true;
			}
		}
	}

	internal class IconLoader
	{
		public static Gdk.Pixbuf LoadIcon (Widget widget, string name, IconSize size)
		{
			// The icon is taken from the stock set first. The theme lookup below runs only when
			// that gives null.
			Gdk.Pixbuf buf = widget.RenderIcon (name, size, null);
			if (buf != null) return buf;
			
			int iw, ih;
			Icon.SizeLookup (size, out iw, out ih);
			try {
				return IconTheme.Default.LoadIcon (name, iw, 0);
			} catch {
				// The retry passes "gtk-missing-image", so a second failure skips this branch and
				// draws the placeholder instead.
				if (name != "gtk-missing-image")
					return LoadIcon (widget, "gtk-missing-image", size);

				// Missing stock icon. Return a default icon.
				Gdk.Pixmap pix = new Gdk.Pixmap (Gdk.Screen.Default.RootWindow, iw, iw);

				Gdk.GC gc = new Gdk.GC (pix);
				gc.RgbFgColor = new Gdk.Color (255, 255, 255);
				pix.DrawRectangle (gc, true, 0, 0, iw, iw);

				gc.RgbFgColor = new Gdk.Color (0, 0, 0);
				pix.DrawRectangle (gc, false, 0, 0, iw - 1, iw - 1);
				gc.SetLineAttributes (3, Gdk.LineStyle.Solid, Gdk.CapStyle.Round, Gdk.JoinStyle.Round);

				gc.RgbFgColor = new Gdk.Color (255, 0, 0);
				// The red cross is inset by a quarter of the width on each side. With iw=16 the
				// two lines run from (4,4) to (11,11) and from (11,4) to (4,11).
				pix.DrawLine (gc, iw / 4, iw / 4, iw - 1 - iw / 4, iw - 1 - iw / 4);
				pix.DrawLine (gc, iw - 1 - iw / 4, iw / 4, iw / 4, iw - 1 - iw / 4);

				return Gdk.Pixbuf.FromDrawable (pix, pix.Colormap, 0, 0, 0, 0, iw, iw);
			}
		}
	}
	
	internal class ActionGroups
	{
		public static Gtk.ActionGroup GetActionGroup (Type type)
		{
			return GetActionGroup (type.FullName);
		}
		
		public static Gtk.ActionGroup GetActionGroup (string name)
		{
			return null;
		}
	}
}
