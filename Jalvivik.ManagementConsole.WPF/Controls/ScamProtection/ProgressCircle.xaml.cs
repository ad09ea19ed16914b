/*
 * Cycles through a fixed set of preloaded images on a timer and raises FrameChanged with each one,
 * so a view can show a looping animation. The constructor loads and freezes every frame and splits
 * the loop duration evenly among them. Start shows frame 0 at once and starts the timer, each tick
 * advances the index and wraps it, and Stop or Dispose halts the timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace Jalvivik.ManagementConsole.WPF.Controls.ScamProtection
{
    public sealed class ProgressAnimation : IDisposable
    {
        private readonly List<BitmapSource> _frames;
        private readonly DispatcherTimer _timer;

        private int _currentFrameIndex;

        public event Action<BitmapSource> FrameChanged;

        public ProgressAnimation(IEnumerable<string> frameUris, TimeSpan totalLoopDuration)
        {
            if (frameUris == null)
                throw new ArgumentNullException("frameUris");

            _frames = new List<BitmapSource>();

            foreach (string uri in frameUris)
            {
                _frames.Add(LoadBitmap(uri));
            }

            if (_frames.Count == 0)
                throw new ArgumentException("At least one frame is required.", "frameUris");

            // A DispatcherTimer ticks on the dispatcher of the thread that creates it, so
            // FrameChanged is raised on that thread.
            _timer = new DispatcherTimer();
            // Each frame gets an equal share of the loop: a 1200 ms loop over 12 frames ticks
            // every 100 ms.
            _timer.Interval = TimeSpan.FromMilliseconds(
                totalLoopDuration.TotalMilliseconds / _frames.Count);
            _timer.Tick += Timer_Tick;
        }

        public void Start()
        {
            _currentFrameIndex = 0;
            // Raising before the timer starts shows the first frame immediately instead of after
            // one interval.
            RaiseFrameChanged();
            _timer.Start();
        }

        public void Stop()
        {
            _timer.Stop();
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            _currentFrameIndex++;

            if (_currentFrameIndex >= _frames.Count)
                _currentFrameIndex = 0;

            RaiseFrameChanged();
        }

        private void RaiseFrameChanged()
        {
            if (FrameChanged != null)
                FrameChanged(_frames[_currentFrameIndex]);
        }

        private static BitmapSource LoadBitmap(string uri)
        {
            BitmapImage bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(uri, UriKind.RelativeOrAbsolute);
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            // OnLoad reads the image during EndInit, and freezing lets the same frame objects be
            // handed to any listener.
            bitmap.Freeze();
            return bitmap;
        }

        public void Dispose()
        {
            _timer.Stop();
            _timer.Tick -= Timer_Tick;
        }
    }
}
