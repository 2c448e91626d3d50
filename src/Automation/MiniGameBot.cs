using System;
using System.Drawing;
using System.Threading;
using LanvaVel.Russia.Game;

namespace Automation
{
    /// <summary>
    /// The pieces job: drags each piece it knows to the palette slot of its category and moves a
    /// piece it does not know apart, so it can be seen on its own. TemplateMatcher's coordinates
    /// are fixed for a 2560x1440 window.
    /// </summary>
    internal sealed class MiniGameBot
    {
        private readonly GameWindow _window;
        private readonly CancellationToken _token;
        private readonly Random _random = new Random();

        internal MiniGameBot(GameWindow window, CancellationToken token)
        {
            if (window.Width != 2560 || window.Height != 1440)
                throw new EngineHost.JobAbortException("The pieces job needs the game window at 2560x1440.");
            _window = window;
            _token = token;
        }

        /// <summary>
        /// Ends a long search once the running job is stopped.
        /// </summary>
        internal static void ThrowIfStopped() => EngineHost.CurrentCancellationToken.ThrowIfCancellationRequested();

        /// <summary>
        /// Runs until the job is stopped.
        /// </summary>
        internal void Run()
        {
            using (TemplateMatcher matcher = new TemplateMatcher())
                while (true)
                {
                    ThrowIfStopped();
                    using (Bitmap screen = _window.Capture())
                    {
                        // Without the anchor the game is not open; an empty field is waited out
                        // until the next one is dealt.
                        if (matcher.IsAnchorPresent(screen))
                        {
                            matcher.WaitingForNewField = !matcher.HasSearchPattern(screen);
                            if (!matcher.WaitingForNewField)
                                Place(matcher, screen);
                        }
                    }
                    DelayHelper.Delay(_token, _random, 200, 400);
                }
        }

        private void Place(TemplateMatcher matcher, Bitmap screen)
        {
            MatchResult piece = matcher.FindTemplate(screen);
            if (piece != null)
            {
                MouseController.Drag(_window, piece.Position, TemplateMatcher.GetSlotPosition(piece.Category), 200);
                return;
            }
            if (!matcher.TryLocateTarget(screen, out Point tile, out Point cell))
                return;
            using (Template unknown = matcher.CaptureTemplate(screen, tile))
            {
                MouseController.Drag(_window, tile, cell, 200);
                DelayHelper.Delay(_token, _random, 200, 400);
                using (Bitmap after = _window.Capture())
                    if (!matcher.VerifyTemplateAt(after, unknown, cell))
                        ErrorLogger.LogException(new InvalidOperationException("The piece at " + tile + " did not move to " + cell + "."));
            }
        }
    }
}
