// SKELETON (issue 6) - replace.
namespace Automation2
{
    internal sealed class MiniGameBot
    {
        internal static void ThrowIfStopped() => throw new System.NotImplementedException();
    }
}
