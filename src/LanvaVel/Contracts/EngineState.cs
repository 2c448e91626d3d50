using System;
using System.Collections.Generic;
using System.Linq;
using System.Media;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LanvaVel.Contracts
{
    /// <summary>
    /// The engine state both engines share: selected job, shortcuts, application settings, the
    /// active flag, the last error and the running flag. It is saved in the General scope, under
    /// the engine's game id, so the two engines never overwrite each other's part.
    /// </summary>
    internal abstract class EngineState : IGameEngine
    {
        private sealed class General
        {
            public string SelectedJob;
            public int StartKey, StartModifiers, StopKey, StopModifiers;
            public bool HideTaskbar, SoundMuted;
        }

        private readonly string _id;
        private readonly General _general = new General();
        private volatile bool _running;
        private volatile string _lastError;

        protected EngineState(string id)
        {
            _id = id;
            _general = ReadPart("General")?.ToObject<General>() ?? _general;
            // A job saved by an older build that this engine no longer offers is dropped.
            if (!Jobs.Contains(_general.SelectedJob))
                _general.SelectedJob = null;
        }

        public abstract IReadOnlyList<string> Jobs { get; }
        public bool IsRunning { get => _running; protected set => _running = value; }
        public bool IsConfigurationOpen { get; protected set; }
        public string LastError { get => _lastError; protected set => _lastError = value; }
        public string SelectedJob => _general.SelectedJob;
        public int StartKey => _general.StartKey;
        public int StopKey => _general.StopKey;
        public int StartModifiers => _general.StartModifiers;
        public int StopModifiers => _general.StopModifiers;
        public bool HideTaskbar => _general.HideTaskbar;
        public bool SoundMuted => _general.SoundMuted;
        internal bool IsActive { get; private set; }

        public void ApplyApplicationSettings(bool hideTaskbar, bool soundMuted)
        {
            _general.HideTaskbar = hideTaskbar;
            _general.SoundMuted = soundMuted;
        }

        public void SetActive(bool open) => IsActive = open;

        public void SelectJob(string job)
        {
            if (job != null && !Jobs.Contains(job))
                throw new ArgumentException("Unknown job " + job, nameof(job));
            _general.SelectedJob = job;
        }

        public void SetShortcut(bool start, int key, int mods)
        {
            if (start)
            {
                _general.StartKey = key;
                _general.StartModifiers = mods;
            }
            else
            {
                _general.StopKey = key;
                _general.StopModifiers = mods;
            }
        }

        public void ClearError() => LastError = null;

        public virtual void Save() => WritePart("General", JObject.FromObject(_general));

        public abstract Form GetPage(string name);
        public abstract string[] GetJobGuide(string job);

        /// <summary>
        /// Without a selected job nothing starts; the caller shows LastError instead.
        /// </summary>
        public virtual Task StartJobAsync()
        {
            if (SelectedJob == null)
                LastError = "Select a job first.";
            return Task.CompletedTask;
        }

        public virtual Task StopJobAsync() => Task.CompletedTask;
        public virtual void DisposeEngine() { }

        protected void PlayEndSound(bool failed)
        {
            if (!SoundMuted)
                (failed ? SystemSounds.Hand : SystemSounds.Asterisk).Play();
        }

        protected JToken ReadPart(string scope)
        {
            string document = CloudPreferences.Read(scope);
            return document == null ? null : JObject.Parse(document)[_id];
        }

        protected void WritePart(string scope, JToken part)
        {
            // The document is read again right before writing, so the other engine's part stays.
            string document = CloudPreferences.Read(scope);
            JObject all = document == null ? new JObject() : JObject.Parse(document);
            all[_id] = part;
            CloudPreferences.Write(scope, all.ToString(Formatting.None));
        }
    }
}
