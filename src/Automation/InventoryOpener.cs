using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using App.Text;
using LanvaVel.Russia.Forms;
using LanvaVel.Russia.Game;

namespace Automation
{
    /// <summary>
    /// Provides methods for opening and closing the game inventory and using items in it.
    /// Implements <see cref="IDisposable"/> to release the template images.
    /// </summary>
    internal class InventoryOpener : IDisposable
    {
        /// <summary>
        /// Set by the first Dispose so the template Mats are released only once.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Random number generator seeded from a cryptographic random source.
        /// </summary>
        private static readonly Random _random = CreateRandom();

        private readonly CancellationToken _cancellationToken;

        private GameWindow _gameWindow;

        private OpenCvSharp.Rect _openInventoryRegion;

        private OpenCvSharp.Rect _inventoryRegion;

        private System.Drawing.Size _menuOffset;

        private System.Drawing.Size _useArea;

        private OpenCvSharp.Mat[] _templateMats = new OpenCvSharp.Mat[3];

        /// <summary>
        /// The seed comes from the cryptographic generator rather than the default time-based seed,
        /// so instances created at the same moment do not share a sequence.
        /// </summary>
        private static Random CreateRandom()
        {
            byte[] seed = new byte[4];
            using (System.Security.Cryptography.RandomNumberGenerator generator = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                generator.GetBytes(seed);
            }
            return new Random(BitConverter.ToInt32(seed, 0));
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="InventoryOpener"/> class with the specified game window.
        /// </summary>
        /// <param name="gameWindow">The game window to associate with this instance.</param>
        /// <param name="cancellationToken">The token that stops the operations.</param>
        public InventoryOpener(GameWindow gameWindow, CancellationToken cancellationToken)
        {
            _cancellationToken = cancellationToken;
            _gameWindow = gameWindow;
            var resolution = _gameWindow.Resolution;
            _openInventoryRegion = JobResources.GetCvRect(_gameWindow, StringTable.LoadString409());
            _inventoryRegion = JobResources.GetCvRect(_gameWindow, StringTable.l());
            _menuOffset = JobResources.GetSize(_gameWindow, StringTable.LoadString410());
            _useArea = JobResources.GetSize(_gameWindow, StringTable.LoadString411());
            for (int index = 0; index < _templateMats.Length; index++)
            {
                // Template names end in index 0 to 2 and are loaded for the window's resolution.
                _templateMats[index] = JobResources.GetJobMat(resolution, StringTable.LoadString412() + index);
            }
        }

        /// <summary>
        /// Opens the inventory, trying the I and Tab keys when no inventory key is configured.
        /// </summary>
        public void OpenInventory()
        {
            try
            {
                Point location;
                // Checks before pressing anything, so an inventory that is already open is left
                // alone. The loop ends only on a match or on cancellation.
                while (!ImageMatcher.FindTemplate(_templateMats, _openInventoryRegion, 0.8, false, out location, _gameWindow) && !_cancellationToken.IsCancellationRequested)
                {
                    if (FishingSettingsForm.KeyInventory == Keys.None)
                    {
                        KeyboardInput.PressKey(Keys.I, _gameWindow, true);
                        if (ImageMatcher.FindTemplate(_templateMats, _openInventoryRegion, 0.8, false, out location, _gameWindow, _cancellationToken, 3000, 100, false))
                        {
                            FishingSettingsForm.KeyInventory = Keys.I;
                            break;
                        }
                        KeyboardInput.PressKey(Keys.Tab, _gameWindow, true);
                        if (ImageMatcher.FindTemplate(_templateMats, _openInventoryRegion, 0.8, false, out location, _gameWindow, _cancellationToken, 3000, 100, false))
                        {
                            FishingSettingsForm.KeyInventory = Keys.Tab;
                            break;
                        }
                        continue;
                    }
                    KeyboardInput.PressKey(FishingSettingsForm.KeyInventory, _gameWindow, true);

                    // The configured key gets up to 5 s to show the inventory before it is pressed
                    // again.
                    if (ImageMatcher.FindTemplate(_templateMats, _openInventoryRegion, 0.8, false, out location, _gameWindow, _cancellationToken, 5000, 100, false))
                    {
                        break;
                    }
                }
            }
            catch (EngineHost.JobAbortException)
            {
                throw;
            }
            catch (Exception)
            {
                // Ignore errors related to inventory operations.
            }
        }

        /// <summary>
        /// Closes the inventory if it is currently open.
        /// </summary>
        /// <remarks>This method has no effect if the inventory is already closed.</remarks>
        public void CloseInventory()
        {
            try
            {
                Point location;
                // Keeps pressing the stored key while the inventory template is still visible,
                // until cancelled.
                while (ImageMatcher.FindTemplate(_templateMats, _openInventoryRegion, 0.8, false, out location, _gameWindow) && !_cancellationToken.IsCancellationRequested)
                {
                    KeyboardInput.PressKey(FishingSettingsForm.KeyInventory, _gameWindow, true);
                    if (ImageMatcher.FindTemplate(_templateMats, _openInventoryRegion, 0.8, false, out location, _gameWindow, _cancellationToken, 5000, 100, true))
                    {
                        break;
                    }
                }
            }
            catch (EngineHost.JobAbortException)
            {
                throw;
            }
            catch (Exception)
            {
                // Ignore errors related to inventory operations.
            }
        }
        
        /// <summary>
        /// Uses the inventory item at the specified point in the game window.
        /// </summary>
        /// <param name="point">The location within the game window, specified as a <see cref="Point"/>.</param>
        public void UseItemAt(Point point)
        {
            // When the window is inactive, two posted clicks 40 ms apart are used at the point.
            // The cursor is not moved and no key is pressed.
            if (!_gameWindow.IsActive)
            {
                MouseController.PostLeftClick(_gameWindow, point.X, point.Y);
                Sleep(40);
                MouseController.PostLeftClick(_gameWindow, point.X, point.Y);
                return;
            }
            // Move the cursor onto the item and pause before pressing the use key.
            MouseController.MoveSmoothly(_random.Next(40, 60), point, _gameWindow, 100);
            Sleep(500, 800);
            KeyboardInput.PressKey(Keys.E, _gameWindow, true);
            // The cursor parks 10–49 px right of the inventory region, −50 to 49 px from its
            // vertical middle, which moves it off the item.
            Point away = new Point(_inventoryRegion.Right + _random.Next(10, 50), _inventoryRegion.Top + _inventoryRegion.Height / 2 + _random.Next(-50, 50));
            MouseController.MoveSmoothly(_random.Next(40, 60), away, _gameWindow, 100);
        }

        /// <summary>
        /// Waits for a fixed time, or a random time between two bounds, checking for cancellation.
        /// </summary>
        /// <param name="milliseconds">The wait, or one bound of the range.</param>
        /// <param name="maxMilliseconds">0 for a fixed wait, or the other bound of the range.</param>
        private void Sleep(double milliseconds, double maxMilliseconds = 0d)
        {
            if (_cancellationToken.IsCancellationRequested)
            {
                throw new EngineHost.JobAbortException();
            }
            double total;
            // The bounds may be given in either order. Zero or less means a fixed wait.
            if (maxMilliseconds > 0d)
            {
                double lower = Math.Min(milliseconds, maxMilliseconds);
                double upper = Math.Max(milliseconds, maxMilliseconds);
                total = lower + _random.NextDouble() * (upper - lower);
            }
            else
            {
                total = milliseconds;
            }
            int remaining = (int)Math.Floor(total);
            double fraction = total - remaining;
            int chunk = 50;
            while (remaining > 0)
            {
                if (_cancellationToken.IsCancellationRequested)
                {
                    throw new EngineHost.JobAbortException();
                }
                int step = Math.Min(chunk, remaining);
                Thread.Sleep(step);
                remaining -= step;
            }
            if (!(fraction > 0d))
            {
                return;
            }
            Stopwatch stopwatch = Stopwatch.StartNew();
            // Converts the fractional milliseconds to Stopwatch ticks.
            double ticks = fraction / 1000d * Stopwatch.Frequency;
            while (stopwatch.ElapsedTicks < ticks)
            {
                if (_cancellationToken.IsCancellationRequested)
                {
                    throw new EngineHost.JobAbortException();
                }
                Thread.SpinWait(10);
            }
        }
        
        /// <summary>
        /// Releases the template images used by this instance.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                _disposed = true;
                foreach (OpenCvSharp.Mat mat in _templateMats)
                {
                    mat?.Dispose();
                }
            }
        }
    }
}
