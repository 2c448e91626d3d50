using System;
using System.IO;

namespace LanvaVel.Contracts
{
    /// <summary>
    /// Where the program keeps its data: the user's local application data folder.
    /// </summary>
    internal static class AppPaths
    {
        internal static string DataRoot { get; } = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    }
}
