using System;

namespace LanvaVel.Contracts
{
    internal enum SettingKind { Toggle, Percent, Choice }

    /// <summary>
    /// One job setting: its title, the kind of editor that shows it, and how to read and write its
    /// value (0 or 1 for a toggle, 1..100 for a percent, the option index for a choice).
    /// </summary>
    internal sealed class SettingRowBinding
    {
        private readonly Func<int> _get;
        private readonly Action<int> _set;
        internal string Title { get; }
        internal string Description { get; }
        internal SettingKind Kind { get; }
        internal string[] Options { get; }
        internal int Value { get => _get(); set => _set(value); }

        internal SettingRowBinding(string title, string description, SettingKind kind, Func<int> get, Action<int> set, params string[] options)
        {
            Title = title;
            Description = description;
            Kind = kind;
            _get = get;
            _set = set;
            Options = options;
        }
    }

    /// <summary>
    /// One fish the fishing job can use, and whether it is wanted.
    /// </summary>
    internal sealed class FishChoiceBinding
    {
        private readonly Func<bool> _get;
        private readonly Action<bool> _set;
        internal string Title { get; }
        internal bool Checked { get => _get(); set => _set(value); }

        internal FishChoiceBinding(string title, Func<bool> get, Action<bool> set)
        {
            Title = title;
            _get = get;
            _set = set;
        }
    }
}
