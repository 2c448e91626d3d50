/*
 * Appends an exception's text, prefixed with the local time, to a log file under the data root,
 * ignoring I/O and access failures.
 */
namespace Automation
{
	using System;
	using System.IO;
	using System.Text;
	using App.Text;
	using LanvaVel.Contracts;

	[TagAttribute(1)]
	[TagAttribute2(0)]
	internal static class ErrorLogger
	{
		/// <summary>
		/// Serializes appends so that entries from concurrent calls don't interleave.
		/// </summary>
		private static readonly object Sync = new object();

		public static void LogException(Exception exception)
		{
			// Null input writes nothing.
			if (exception == null)
			{
				return;
			}
			try
			{
				lock (Sync)
				{
					string path = Path.Combine(AppPaths.DataRoot, StringTable.LoadString639(), StringTable.LoadLogDirectoryName());
					// Does nothing if the folder already exists.
					Directory.CreateDirectory(path);
					string contents = DateTime.Now.ToString(StringTable.LoadString641()) + StringTable.LoadString642() + exception.ToString() + StringTable.LoadString643();
					File.AppendAllText(Path.Combine(path, StringTable.LoadString640()), contents, Encoding.UTF8);
				}
			}
			catch (IOException)
			{
			}
			catch (UnauthorizedAccessException)
			{
			}
		}
	}
}
