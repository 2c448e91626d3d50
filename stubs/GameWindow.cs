// Stand-in for the game's window: the game can't run here. It shows the image files (sorted by
// name) in the folder named by LANVAVEL_GAME_FRAMES, one at a time at the first frame's size, and
// records every input it receives in Inputs and in inputs.log in that folder. Each input moves it
// to the next frame; the last frame stays.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Automation
{
    internal sealed class GameWindow
    {
        private static readonly string[] FrameExtensions = { ".png", ".bmp", ".jpg", ".jpeg" };
        private readonly string _folder;
        private readonly string[] _frames;
        private int _frame;

        private GameWindow(string folder, string[] frames)
        {
            _folder = folder;
            _frames = frames;
            using (Image first = Image.FromFile(frames[0]))
                Resolution = first.Size;
        }

        internal Size Resolution { get; }
        internal int Width => Resolution.Width;
        internal int Height => Resolution.Height;

        /// <summary>Whether the game is the foreground window. There is none here, so false unless a test sets it.</summary>
        internal bool IsActive { get; set; }

        /// <summary>Where the last mouse input left the cursor, in window coordinates.</summary>
        internal Point Cursor { get; private set; }

        /// <summary>Every input received, oldest first: "key I", "click x,y", "move x,y", "down x,y", "up x,y".</summary>
        internal List<string> Inputs { get; } = new List<string>();

        internal static GameWindow Find()
        {
            string folder = Environment.GetEnvironmentVariable("LANVAVEL_GAME_FRAMES");
            string[] frames = string.IsNullOrEmpty(folder) || !Directory.Exists(folder) ? new string[0]
                : Directory.GetFiles(folder).Where(file => FrameExtensions.Contains(Path.GetExtension(file).ToLowerInvariant()))
                    .OrderBy(file => file, StringComparer.Ordinal).ToArray();
            if (frames.Length == 0)
                throw new InvalidOperationException("No game window: set LANVAVEL_GAME_FRAMES to a folder of frame images (now \"" + folder + "\").");
            return new GameWindow(folder, frames);
        }

        /// <summary>The frame now shown, at the window's resolution.</summary>
        internal Bitmap Capture()
        {
            using (Image image = Image.FromFile(_frames[_frame]))
                return new Bitmap(image, Resolution);
        }

        internal void PressKey(Keys key) => Record("key " + key);
        internal void Click(int x, int y) => Record("click", x, y);
        internal void Move(int x, int y) => Record("move", x, y);
        internal void LeftDown(int x, int y) => Record("down", x, y);
        internal void LeftUp(int x, int y) => Record("up", x, y);

        private void Record(string kind, int x, int y)
        {
            Cursor = new Point(x, y);
            Record(kind + " " + x + "," + y);
        }

        private void Record(string input)
        {
            Inputs.Add(input);
            File.AppendAllText(Path.Combine(_folder, "inputs.log"), input + Environment.NewLine);
            _frame = Math.Min(_frame + 1, _frames.Length - 1);
        }
    }
}
