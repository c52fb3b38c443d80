// Stand-in for the Marconi application, which is not in this repository: the program that
// KickStart starts again after an update. It says where it was started and with what,
// then runs until its standard input ends, as the real application runs until it is closed.
using System;
using System.IO;

class Marconi
{
	public static void Main (string[] args)
	{
		Console.WriteLine ("Marconi started in " + Directory.GetCurrentDirectory () + " " + String.Join (" ", args));
		Console.In.ReadToEnd ();
	}
}
