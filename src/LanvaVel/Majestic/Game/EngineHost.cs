using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Fonts;
using LanvaVel.Contracts;

namespace LanvaVel.Majestic.Game
{
    /// <summary>
    /// The Majestic engine. It has no automation of its own yet, so it offers no job and keeps only
    /// the shared engine state.
    /// </summary>
    internal sealed class EngineHost : EngineState
    {
        internal EngineHost(Form owner) : base(StringTable.CachedText8())
        {
        }

        public override IReadOnlyList<string> Jobs => Array.Empty<string>();

        public override Form GetPage(string name) => throw new ArgumentException("Unknown page " + name, nameof(name));

        public override string[] GetJobGuide(string job) => throw new ArgumentException("Unknown job " + job, nameof(job));
    }
}
