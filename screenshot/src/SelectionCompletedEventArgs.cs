/*
 * Carries a finished overlay selection: its rectangle in virtual-screen units and the matching
 * cropped capture in pixels.
 */
using System.Windows;
using System.Windows.Media.Imaging;

namespace screenshot
{
    public sealed class SelectionCompletedEventArgs : System.EventArgs
    {
        public SelectionCompletedEventArgs(Rect region, BitmapSource screenshot)
        {
            Region = region;
            Screenshot = screenshot;
        }

        public Rect Region { get; private set; }

        public BitmapSource Screenshot { get; private set; }
    }
}
