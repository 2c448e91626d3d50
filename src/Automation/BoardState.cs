/*
 * Holds one read of the board and turns a series of reads into a load state. BoardSnapshot carries
 * the counts and per-card results, and CardGrid builds the rectangles the reader samples.
 * ScanStateMachine feeds each snapshot to BoardPresence and CardMemory before deciding Closed,
 * Waiting or Ready. Update expects snapshots in time order, with now taken from one clock.
 */
using System;
using System.Drawing;
using App.Text;

namespace Automation
{
    internal sealed class BoardSnapshot
    {
        internal int HiddenCount;
        internal int FaceCount;
        internal int UnknownCount;
        internal bool HasCardLayout;

        internal bool IsBoard
        {
            // Ten identified cards of twelve count as a board, so up to two unknowns are
            // tolerated.
            get { return HasCardLayout && HiddenCount + FaceCount >= 10; }
        }

        internal bool IsStable
        {
            get { return UnknownCount == 0; }
        }

        internal bool IsSameAs(BoardSnapshot other)
        {
            // Snapshots with any unknown card never compare equal, so they restart the stability
            // timer in Update; a null other also fails.
            if (other == null || !IsStable || !other.IsStable) return false;
            for (int i = 0; i < 12; i++)
                if (Sides[i] != other.Sides[i] || Colours[i] != other.Colours[i]) return false;
            return true;
        }

        internal readonly Visibility[] Sides = new Visibility[12];
        internal readonly CardColour[] Colours = new CardColour[12];
    }

    internal sealed class CardGrid
    {
        internal readonly Rectangle[] Cards;

        internal CardGrid(Point[] centers, Size cardSize)
        {
            // Rectangles are centred on each point with integer halves, e.g. width 45 around x 100
            // gives Left 78, and GetCenter returns 100 again.
            if (centers == null || centers.Length != 12 || cardSize.Width < 20 || cardSize.Height < 30)
                throw new ArgumentException(StringTable.aJ());
            Cards = new Rectangle[12];
            for (int i = 0; i < Cards.Length; i++)
                Cards[i] = new Rectangle(centers[i].X - cardSize.Width / 2, centers[i].Y - cardSize.Height / 2, cardSize.Width, cardSize.Height);
        }

        internal Point GetCenter(int index)
        {
            return new Point(Cards[index].Left + Cards[index].Width / 2, Cards[index].Top + Cards[index].Height / 2);
        }
    }

    /// <summary>Reports a board as gone once it has been missing for at least a second.</summary>
    internal sealed class BoardPresence
    {
        /// <summary>
        /// -1 marks that the board is currently present.
        /// </summary>
        private long _missingSince = -1;

        internal bool IsMissingLongEnough(BoardSnapshot board, long now)
        {
            if (board.IsBoard)
            {
                _missingSince = -1;
                return false;
            }
            if (_missingSince < 0) _missingSince = now;
            // Absence is timed from its first missing snapshot: missing from 5000 means true from
            // 6000 on.
            return now - _missingSince >= 1000;
        }
    }

    internal sealed class ScanStateMachine
    {
        private readonly CardMemory _memory;
        private BoardSnapshot _previous;
        private long _stableSince;
        private bool _sawFullPreview;
        private readonly BoardPresence _presence = new BoardPresence();

        internal ScanStateMachine(CardMemory memory)
        {
            _memory = memory ?? throw new ArgumentNullException(StringTable.ai());
        }

        internal LoadState Update(BoardSnapshot board, long now)
        {
            // Checked first so that a long absence reports Closed rather than Waiting.
            if (_presence.IsMissingLongEnough(board, now)) return LoadState.Closed;
            if (!board.IsBoard)
            {
                // Clearing _previous means the first board after a gap cannot count as unchanged.
                _previous = null;
                _stableSince = now;
                return LoadState.Waiting;
            }
            if (board.FaceCount == 12) _sawFullPreview = true;
            // Memory receives the previous snapshot before it is replaced below.
            _memory.RecordStableFaces(board, _previous);
            _memory.TryLearnFullBoard(board);
            bool unchanged = board.IsSameAs(_previous);
            if (!unchanged) _stableSince = now;
            _previous = board;
            // Ready requires an unchanged snapshot with at least one hidden card.
            if (!unchanged || board.HiddenCount == 0) return LoadState.Waiting;
            // Once all twelve faces were seen or memory knows every card, only a fully hidden
            // board is Ready.
            if (_sawFullPreview || _memory.AllKnown)
                return board.HiddenCount == 12 ? LoadState.Ready : LoadState.Waiting;
            // Otherwise a fully hidden board is Ready at once, and one with faces showing after
            // 250 unchanged.
            if (board.HiddenCount != 12 && now - _stableSince < 250) return LoadState.Waiting;
            return LoadState.Ready;
        }
    }

    /// <summary>Ranges scaled by a 1..100 preset; lower presets give larger values.</summary>
    internal static class PreviewLayout
    {
        internal static (int, int) GetPreviewSize(int preset)
        {
            // Preset is clamped to 1..100 and mapped so 1 gives f = 1 and 100 gives f = 0; the
            // preview size runs from (150, 200) down to (50, 100).
            double f = (100 - Math.Max(1, Math.Min(100, preset))) / 99.0;
            return ((int)Math.Round(50 + 100 * f), (int)Math.Round(100 + 100 * f));
        }

        internal static (int, int) GetThumbSize(int preset)
        {
            double f = (100 - Math.Max(1, Math.Min(100, preset))) / 99.0;
            // Same mapping with a wider range: (300, 400) at preset 1 down to (50, 100) at preset
            // 100.
            return ((int)Math.Round(50 + 250 * f), (int)Math.Round(100 + 300 * f));
        }
    }
}
