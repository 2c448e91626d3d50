using System.Collections.Generic;
using System.Linq;

namespace LanvaVel.Contracts
{
    /// <summary>
    /// The preference documents of each scope, held in memory. PreferenceSync fills it from the
    /// service and sends the pending writes; the engines read and write their settings here.
    /// </summary>
    internal static class CloudPreferences
    {
        private static readonly object Gate = new object();
        private static Dictionary<string, string> _documents = new Dictionary<string, string>();
        private static readonly Dictionary<string, string> _pending = new Dictionary<string, string>();

        /// <summary>
        /// Replaces what is held with the service's documents and drops every pending write.
        /// </summary>
        internal static void Initialize(Dictionary<string, string> documents)
        {
            lock (Gate)
            {
                _documents = new Dictionary<string, string>(documents);
                _pending.Clear();
            }
        }

        internal static void Write(string scope, string document)
        {
            lock (Gate)
            {
                _documents[scope] = document;
                _pending[scope] = document;
            }
        }

        internal static string Read(string scope)
        {
            lock (Gate)
                return _documents.TryGetValue(scope, out string document) ? document : null;
        }

        /// <summary>
        /// A snapshot, so the caller may acknowledge writes while it iterates.
        /// </summary>
        internal static IEnumerable<KeyValuePair<string, string>> Pending()
        {
            lock (Gate)
                return _pending.ToList();
        }

        /// <summary>
        /// A write made after the sent document stays pending.
        /// </summary>
        internal static void Acknowledge(string scope, string document)
        {
            lock (Gate)
                if (_pending.TryGetValue(scope, out string pending) && pending == document)
                    _pending.Remove(scope);
        }
    }
}
