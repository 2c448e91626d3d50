// SKELETON (issue 5, engines) - replace with real files.
using System;
using System.Threading;
using System.Windows.Forms;
namespace LanvaVel.Russia.Forms
{
    internal static class FishingSettingsForm { internal static Keys KeyInventory { get => throw new NotImplementedException(); set => throw new NotImplementedException(); } }
}
namespace LanvaVel.Russia.Game
{
    internal class EngineHost : LanvaVel.Contracts.IGameEngine, LanvaVel.Contracts.ISettingsPresentation, LanvaVel.Contracts.IJobGuideMedia
    {
        public System.Collections.Generic.IReadOnlyList<string> Jobs => throw new NotImplementedException();
        public bool IsRunning => throw new NotImplementedException();
        public bool IsConfigurationOpen => throw new NotImplementedException();
        public string LastError => throw new NotImplementedException();
        public string SelectedJob => throw new NotImplementedException();
        public int StartKey => throw new NotImplementedException();
        public int StopKey => throw new NotImplementedException();
        public int StartModifiers => throw new NotImplementedException();
        public int StopModifiers => throw new NotImplementedException();
        public bool HideTaskbar => throw new NotImplementedException();
        public bool SoundMuted => throw new NotImplementedException();
        public void ApplyApplicationSettings(bool hideTaskbar, bool soundMuted) => throw new NotImplementedException();
        public void SetActive(bool open) => throw new NotImplementedException();
        public void SelectJob(string job) => throw new NotImplementedException();
        public Form GetPage(string name) => throw new NotImplementedException();
        public string[] GetJobGuide(string job) => throw new NotImplementedException();
        public void SetShortcut(bool start, int key, int mods) => throw new NotImplementedException();
        public void ClearError() => throw new NotImplementedException();
        public void Save() => throw new NotImplementedException();
        public System.Threading.Tasks.Task StartJobAsync() => throw new NotImplementedException();
        public System.Threading.Tasks.Task StopJobAsync() => throw new NotImplementedException();
        public void DisposeEngine() => throw new NotImplementedException();
        public System.Collections.Generic.IReadOnlyList<LanvaVel.Contracts.SettingRowBinding> GetSettingsPresentation(string tab) => throw new NotImplementedException();
        public System.Collections.Generic.IReadOnlyList<LanvaVel.Contracts.FishChoiceBinding> GetFishPresentation() => throw new NotImplementedException();
        public void ApplyFishPreset(int preset) => throw new NotImplementedException();
        public void SetConfigurationOpen(bool value) => throw new NotImplementedException();
        public System.Drawing.Image GetJobGuideImage(string job) => throw new NotImplementedException();

        internal static EngineHost Main => throw new NotImplementedException();
        internal static CancellationToken CurrentCancellationToken => throw new NotImplementedException();
        internal EngineHost(Form owner) => throw new NotImplementedException();
        internal void ReportError(Exception exception) => throw new NotImplementedException();
        internal sealed class JobAbortException : Exception
        {
            internal JobAbortException() { }
            internal JobAbortException(string message) : base(message) { HasMessage = true; }
            internal bool HasMessage { get; }
        }
    }
}
namespace LanvaVel.Majestic.Game
{
    internal class EngineHost
    {
        internal EngineHost(Form owner) => throw new NotImplementedException();
    }
}
