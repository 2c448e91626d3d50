namespace Automation
{
	using global::System;
	using global::System.IO;
	using global::System.Text;
	using global::App.Text;
	using global::LanvaVel.Contracts;

	[global::Automation.TagAttribute(1)]
	[global::Automation.TagAttribute2(0)]
	internal static class ErrorLogger
	{
		private static readonly object Sync;
		static ErrorLogger()
		{
			ErrorLogger.Sync = new object();
		}

		public static void LogException(Exception o)
		{
			// A null exception writes nothing.
			if (o == null)
			{
				return;
			}
			// Only I/O and access failures are swallowed; any other exception still reaches the
			// caller.
			try
			{
				// Serializes directory creation and appends so entries from concurrent callers
				// never interleave in the file.
				lock (Sync)
				{
					string path = Path.Combine(AppPaths.DataRoot, StringTable.LoadString639(), StringTable.LoadLogDirectoryName());
					Directory.CreateDirectory(path);
					string path2 = Path.Combine(path, StringTable.LoadString640());
					string contents = DateTime.Now.ToString(StringTable.LoadString641()) + StringTable.LoadString642() + ((o == null) ? null : o.ToString()) + StringTable.LoadString643();
					File.AppendAllText(path2, contents, Encoding.UTF8);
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
