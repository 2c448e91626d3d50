/*
 * Wraps one of two game engine hosts, chosen by game id, and passes the UI's queries and commands
 * to it through IGameEngine. The constructor compares the id with two string table entries and
 * throws ArgumentException for any other id, so a constructed Engine always holds a host. Most
 * members forward straight to the host, while the guide image and settings members reach optional
 * interfaces the host may also implement. StartAsync checks ClientAccess for the id before
 * starting a job; stopping, saving and disposing skip that check.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using Fonts;
using LanvaVel.Contracts;
using LanvaVel.Majestic.Game;
using LanvaVel.Russia.Game;
using DataProtectionScope = System.Security.Cryptography.DataProtectionScope;

namespace App
{
    internal sealed class Engine : IDisposable
    {
        public string Id { get; }
        public Engine(string id, Form owner)
        {
            Id = id;
            // The ternaries are tried in order. The cast to IGameEngine gives both host types a
            // common result type, and the throw expression ends the chain for unknown ids.
            engine = id == StringTable.CachedText8() ? (IGameEngine)new LanvaVel.Majestic.Game.EngineHost(owner)
                : id == StringTable.CachedText9() ? new LanvaVel.Russia.Game.EngineHost(owner)
                : throw new ArgumentException("Unknown game id " + id, "id");
        }
        private readonly IGameEngine engine;
        public System.Collections.Generic.IReadOnlyList<string> Jobs => engine.Jobs;
        public bool IsRunning => engine.IsRunning;
        public bool IsConfigurationOpen => engine.IsConfigurationOpen;
        public string LastError => engine.LastError;
        public string SelectedJob => engine.SelectedJob;
        public int StartKey => engine.StartKey;
        public int StopKey => engine.StopKey;
        public int StartModifiers => engine.StartModifiers;
        public int StopModifiers => engine.StopModifiers;
        public bool HideTaskbar => engine.HideTaskbar;
        public bool SoundMuted => engine.SoundMuted;
        public void ApplyApplicationSettings(bool hideTaskbar, bool soundMuted) => engine.ApplyApplicationSettings(hideTaskbar, soundMuted);
        public void SetActive(bool open) => engine.SetActive(open);
        public void SelectJob(string job) => engine.SelectJob(job);
        public Form GetPage(string name) => engine.GetPage(name);
        public string[] GetJobGuide(string job) => engine.GetJobGuide(job);
        /// <summary>
        /// The `as` cast and `?.` return null when the host does not implement IJobGuideMedia, so
        /// callers must accept a null image.
        /// </summary>
        public Image GetJobGuideImage(string job) => (engine as IJobGuideMedia)?.GetJobGuideImage(job);
        public void SetShortcut(bool start, int key, int mods) => engine.SetShortcut(start, key, mods);
        /// <summary>
        /// Unlike the guide image, the settings members cast directly, so a host without
        /// ISettingsPresentation throws InvalidCastException instead of returning null.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<SettingRowBinding> GetSettingsPresentation(string tab) => ((ISettingsPresentation)engine).GetSettingsPresentation(tab);
        public System.Collections.Generic.IReadOnlyList<FishChoiceBinding> GetFishPresentation() => ((ISettingsPresentation)engine).GetFishPresentation();
        public void ApplyFishPreset(int preset) => ((ISettingsPresentation)engine).ApplyFishPreset(preset);
        public void SetConfigurationOpen(bool value) => ((ISettingsPresentation)engine).SetConfigurationOpen(value);
        public void ClearError() => engine.ClearError();
        public void Save()
        {
            engine.Save();
        }
        public Task StartAsync()
        {
            // StartAsync is not async, so if Demand throws, the exception reaches the caller
            // directly rather than through a task, and StartJobAsync is never called.
            ClientAccess.Demand(Id);
            return engine.StartJobAsync();
        }
        public Task StopAsync()
        {
            return engine.StopJobAsync();
        }
        public void Dispose()
        {
            // Only the host is released here; the owner form passed to the constructor is left to
            // its caller.
            engine.DisposeEngine();
        }
    }
}
