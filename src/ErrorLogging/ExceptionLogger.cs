namespace ErrorLogging {
    internal static class ExceptionLogger {
        public static void LogException(System.Exception o) {
            // Null is ignored. Only I/O and access failures are swallowed; any other exception
            // escapes to the caller.
            if (o == null) return; try {
                // Serializes appends so entries from concurrent threads never interleave in the
                // file.
                lock (Sync) {
                    // The folder is created on each call in case it is missing.
                    string FP = System.IO.Path.Combine(
                        path1: LanvaVel.Contracts.AppPaths.DataRoot, path2: App.Text.StringTable.Gg(),
                        path3: App.Text.StringTable.GetString61()
                    ); System.IO.Directory.CreateDirectory(path: FP);
                    string MP = System.IO.Path.Combine(path1: FP, path2: App.Text.StringTable.GH());
                    string E = System.DateTime.Now.ToString(format: App.Text.StringTable.Gh());
                    string TP = App.Text.StringTable.GI();
                    string ID = o.ToString(); System.IO.File.AppendAllText(
                        encoding: System.Text.Encoding.UTF8, path: MP,
                        contents: E + TP + ID + App.Text.StringTable.Gi()
                    );
                }
            } catch (System.IO.IOException) {
            } catch (System.UnauthorizedAccessException) {
            }
        }
        private static readonly object Sync = new object();
     }
}
