/*
 * Runs one Russia job on the calling thread until its board is gone, or until a stop or a failure
 * ends it by exception. Run finds the game window, checks the server marker, then picks a loop by
 * job name. Each loop captures the window, decides, clicks or drags through MouseController and
 * waits through DelayHelper with the token. The speed and fish settings are read from
 * host.Settings on every pass, so a change made while a job runs applies from the next pass.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using Automation;

namespace LanvaVel.Russia.Game
{
    /// <summary>
    /// The Russia jobs' bodies, which EngineHost runs on TaskRunner. A failure is thrown, so
    /// TaskRunner reports it through EngineHost.Main.ReportError.
    /// </summary>
    internal static class RussiaJobs
    {
        internal static void Run(string job, EngineHost host, CancellationToken token)
        {
            // The window is found once, and its resolution sizes the marker check and every
            // resource lookup below.
            GameWindow window = GameWindow.Find();
            // MarkerMatcher demands a supported window size (GameDisplayPolicy) before it looks.
            using (MarkerMatcher marker = new MarkerMatcher(window.Resolution))
                if (!marker.MatchesGameWindow(window))
                    throw new EngineHost.JobAbortException("The game window does not show the Russia server's marker.");
            // One Random serves the whole job: the delays, the drag durations and the picks among
            // cards.
            Random random = new Random();
            switch (job)
            {
                case EngineHost.Cards:
                    Cards(window, host, token, random);
                    break;
                case EngineHost.Stains:
                    Stains(window, host, token, random);
                    break;
                case EngineHost.Pieces:
                    // Pieces has no settings, so MiniGameBot gets only the window and the token.
                    new MiniGameBot(window, token).Run();
                    break;
                case EngineHost.Fishing:
                    Fishing(window, host, token, random);
                    break;
                default:
                    // An unknown name throws like any other failure, so the job ends and the error
                    // is reported.
                    throw new ArgumentException("Unknown job " + job, nameof(job));
            }
        }

        /// <summary>
        /// Plays the card board until it closes: a pair it knows, else an unknown card and its
        /// known twin or another unknown card.
        /// </summary>
        private static void Cards(GameWindow window, EngineHost host, CancellationToken token, Random random)
        {
            // Card centres and size come from resources looked up for this window, so the grid
            // follows its resolution.
            CardGrid grid = new CardGrid(JobResources.GetPoints(window, "CardCenters"), JobResources.GetSize(window, "CardSize"));
            CardMemory memory = new CardMemory();
            ScanStateMachine scan = new ScanStateMachine(memory);
            // The clock is never restarted, so ScanStateMachine sees milliseconds since the job
            // began.
            Stopwatch clock = Stopwatch.StartNew();
            while (true)
            {
                BoardSnapshot board = ReadBoard(window, grid);
                // Closed ends the job. Any state other than Ready skips the move but still waits
                // below.
                LoadState state = scan.Update(board, clock.ElapsedMilliseconds);
                if (state == LoadState.Closed)
                    return;
                if (state == LoadState.Ready)
                {
                    memory.MarkMatchedPairs(board);
                    // A known pair is turned at once. Otherwise first is an unknown card, and
                    // second is chosen only after first has been seen.
                    bool known = memory.PickMatchingPair(board, random, out int first, out int second);
                    if (!known)
                        first = memory.PickUnknownCard(board, random);
                    // A negative index means no card could be picked, so this pass only waits.
                    if (first >= 0)
                    {
                        Turn(window, grid, memory, first, host, token, random);
                        if (!known)
                        {
                            // The face just learned for first may match a card already in memory.
                            // Failing that, PickUnknownCard is asked again, given first.
                            second = memory.FindKnownTwin(first, board);
                            if (second < 0)
                                second = memory.PickUnknownCard(board, random, first);
                        }
                        if (second >= 0)
                        {
                            Turn(window, grid, memory, second, host, token, random);
                            // A pair is checked only when both cards were turned.
                            memory.MarkIfSameKnown(first, second);
                        }
                    }
                }
                (int min, int max) = PreviewLayout.GetPreviewSize(host.Settings.CardsSpeed);
                DelayHelper.Delay(token, random, min, max);
            }
        }

        /// <summary>
        /// Clicks a card and learns its face once two reads agree on it.
        /// </summary>
        private static void Turn(GameWindow window, CardGrid grid, CardMemory memory, int card, EngineHost host, CancellationToken token, Random random)
        {
            Point center = grid.GetCenter(card);
            MouseController.PostLeftClick(window, center.X, center.Y);
            (int min, int max) = PreviewLayout.GetThumbSize(host.Settings.CardsSpeed);
            DelayHelper.Delay(token, random, min, max);
            // Two reads are taken after the wait, and RecordStableFaces gets both, so a face is
            // learned only when the reads agree.
            BoardSnapshot shown = ReadBoard(window, grid);
            memory.RecordStableFaces(ReadBoard(window, grid), shown);
        }

        private static BoardSnapshot ReadBoard(GameWindow window, CardGrid grid)
        {
            // The bitmap lives only for this read, so each snapshot comes from a fresh capture.
            using (Bitmap capture = window.Capture())
                return BoardReader.ReadBoard(capture, grid);
        }

        /// <summary>
        /// Drags the disc onto each stain it sees until the board is complete or gone.
        /// </summary>
        private static void Stains(GameWindow window, EngineHost host, CancellationToken token, Random random)
        {
            // With a region of 1536x922 at (100,50), the detector point (384,230) maps to
            // (100+768, 50+460) = (868,510).
            Rectangle region = BoardDetector.ScaleRegion(window.Resolution);
            // The detector's points are in its 768x461 frame of the region.
            Func<Point, Point> toWindow = point => new Point(region.X + point.X * region.Width / 768, region.Y + point.Y * region.Height / 461);
            using (BoardDetector detector = new BoardDetector())
                while (true)
                {
                    VisionResult seen;
                    using (Bitmap capture = ImageMatcher.CaptureRegion(window, region))
                        seen = detector.Detect(capture);
                    // A board that is gone or complete ends the job normally.
                    if (!seen.Visible || seen.Complete)
                        return;
                    if (seen.HasDisc)
                    {
                        // Each drag starts where the last one ended, so the disc visits the stains
                        // in the detector's order.
                        Point disc = toWindow(seen.Disc);
                        foreach (Point stain in seen.Stains)
                        {
                            Point to = toWindow(stain);
                            (int shortest, int longest) = LayoutMetrics.GetPanelSize(host.Settings.StainsSpeed);
                            // The duration is drawn again for each stain, within the range the
                            // speed setting gives.
                            MouseController.Drag(window, disc, to, random.Next(shortest, longest));
                            disc = to;
                        }
                    }
                    (int min, int max) = LayoutMetrics.GetBoardSize(host.Settings.StainsSpeed);
                    DelayHelper.Delay(token, random, min, max);
                }
        }

        /// <summary>
        /// Opens the inventory, uses the item of each wanted fish, closes it and waits, again.
        /// </summary>
        private static void Fishing(GameWindow window, EngineHost host, CancellationToken token, Random random)
        {
            // The points are indexed by fish number, so the resource must hold a point for each
            // name in FishNames.
            Point[] items = JobResources.GetPoints(window, "Fish");
            using (InventoryOpener inventory = new InventoryOpener(window, token))
                while (true)
                {
                    inventory.OpenInventory();
                    // OpenInventory returns on a stop too; no item is used after it.
                    token.ThrowIfCancellationRequested();
                    // Settings.Fish is read on each pass, so a preset applied while the job runs
                    // takes effect at the next opening.
                    for (int fish = 0; fish < RussiaSettings.FishNames.Length; fish++)
                        if (host.Settings.Fish[fish])
                            inventory.UseItemAt(items[fish]);
                    inventory.CloseInventory();
                    // This wait of 1000..2000 ms is fixed and does not follow any speed setting.
                    DelayHelper.Delay(token, random, 1000, 2000);
                }
        }
    }
}
