/*
 * Appends the text of each non-null exception, prefixed by the current local time, to a log file
 * in a folder under the application data root. It creates the folder when needed and silently
 * drops entries on IO or access errors.
 */
namespace ErrorLogging {
    internal static class ExceptionLogger {
        public static void LogException(System.Exception exception) {
            if (exception == null) return;
            try {
                // Serializing on one lock keeps concurrent entries from interleaving within the
                // file.
                lock (Sync) {
                    string folder = System.IO.Path.Combine(LanvaVel.Contracts.AppPaths.DataRoot, App.Text.StringTable.Gg(), App.Text.StringTable.GetString61());
                    System.IO.Directory.CreateDirectory(folder);
                    System.IO.File.AppendAllText(System.IO.Path.Combine(folder, App.Text.StringTable.GH()),
                        System.DateTime.Now.ToString(App.Text.StringTable.Gh()) + App.Text.StringTable.GI() + exception.ToString() + App.Text.StringTable.Gi(),
                        System.Text.Encoding.UTF8);
                }
            } catch (System.IO.IOException) {
            } catch (System.UnauthorizedAccessException) {
            }
        }
        /// <summary>
        /// Process-wide lock object shared by every call to LogException.
        /// </summary>
        private static readonly object Sync = new object();
     }
}
