/*
 * Declares what an engine offers the application. IGameEngine covers jobs, selection, shortcuts,
 * settings, error state, saving, and starting or stopping. The two smaller interfaces add a guide
 * image per job and the configuration panel's bindings. EngineState implements IGameEngine and
 * keeps its part in the General scope under the engine's id.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LanvaVel.Contracts
{
    /// <summary>
    /// One game's automation, as App.Engine forwards to it.
    /// </summary>
    internal interface IGameEngine
    {
        IReadOnlyList<string> Jobs { get; }
        /// <summary>
        /// EngineState backs this with a volatile field, so a change made on another thread is
        /// seen.
        /// </summary>
        bool IsRunning { get; }
        bool IsConfigurationOpen { get; }
        string LastError { get; }
        string SelectedJob { get; }
        int StartKey { get; }
        int StopKey { get; }
        int StartModifiers { get; }
        int StopModifiers { get; }
        bool HideTaskbar { get; }
        bool SoundMuted { get; }
        void ApplyApplicationSettings(bool hideTaskbar, bool soundMuted);
        void SetActive(bool open);
        /// <summary>
        /// In EngineState, null clears the selection, and a job not in Jobs throws
        /// ArgumentException.
        /// </summary>
        void SelectJob(string job);
        Form GetPage(string name);
        string[] GetJobGuide(string job);
        void SetShortcut(bool start, int key, int mods);
        void ClearError();
        void Save();
        /// <summary>
        /// In EngineState, with no job selected this sets LastError and returns a completed task
        /// instead of throwing.
        /// </summary>
        Task StartJobAsync();
        Task StopJobAsync();
        void DisposeEngine();
    }

    internal interface IJobGuideMedia
    {
        Image GetJobGuideImage(string job);
    }

    /// <summary>
    /// An engine whose job settings are shown in the main window's configuration panel.
    /// </summary>
    internal interface ISettingsPresentation
    {
        IReadOnlyList<SettingRowBinding> GetSettingsPresentation(string tab);
        IReadOnlyList<FishChoiceBinding> GetFishPresentation();
        void ApplyFishPreset(int preset);
        void SetConfigurationOpen(bool value);
    }
}
