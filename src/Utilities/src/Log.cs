/*
 * Writes each error or warning as one line, prefixed with its level in brackets, to standard
 * error, and appends the same line to Filename when that is not empty.
 */
using System;
using System.IO;

namespace Welnevia.Utilities
{
	public static class Log
	{
		// File the messages are appended to; "" writes to the console only.
		public static string Filename = "";

		public static void Error (string message)
		{
			Write ("Error", message);
		}

		public static void Warning (string message)
		{
			Write ("Warning", message);
		}

		private static void Write (string level, string message)
		{
			string line = "[" + level + "] " + message;
			Console.Error.WriteLine (line);
			if (!String.IsNullOrEmpty (Filename)) {
				File.AppendAllText (Filename, line + Environment.NewLine);
			}
		}
	}
}
