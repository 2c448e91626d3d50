using System;

namespace LanvaVel.Contracts
{
    /// <summary>
    /// The licence gate a job passes before it starts. Program configures it once the activation
    /// window has closed; until then every demand fails.
    /// </summary>
    internal static class ClientAccess
    {
        private static Action<string> _check;

        internal static void Configure(Action<string> check)
        {
            _check = check;
        }

        internal static void Demand(string gameId)
        {
            (_check ?? throw new InvalidOperationException("License is not checked."))(gameId);
        }
    }
}
