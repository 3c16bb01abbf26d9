using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace NorriRix
{
    /// <summary>
    /// Screen geometry for dragging the borderless window, in the device-independent units that
    /// Left and Top use.
    /// </summary>
    public partial class MainWindow
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct POINT
        {
            public int X;
            public int Y;
        }

        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out POINT point);

        private Point GetMousePosition()
        {
            GetCursorPos(out var cursor);
            return FromDevice(new Point(cursor.X, cursor.Y));
        }

        /// <summary>
        /// Height of the working area of the screen the window is on.
        /// </summary>
        private double GetAvailableScreenHeight()
        {
            return GetWorkingArea().Height;
        }

        /// <summary>
        /// Moves a window position onto a working-area edge when the window's edge comes within
        /// distance of it.
        /// </summary>
        private Point SnapToScreenEdge(int distance, Point position)
        {
            var area = GetWorkingArea();
            if (Math.Abs(position.X - area.Left) < distance)
            {
                position.X = area.Left;
            }
            else if (Math.Abs(area.Right - position.X - ActualWidth) < distance)
            {
                position.X = area.Right - ActualWidth;
            }

            if (Math.Abs(position.Y - area.Top) < distance)
            {
                position.Y = area.Top;
            }
            else if (Math.Abs(area.Bottom - position.Y - ActualHeight) < distance)
            {
                position.Y = area.Bottom - ActualHeight;
            }
            return position;
        }

        private Rect GetWorkingArea()
        {
            var area = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(this).Handle).WorkingArea;
            return new Rect(FromDevice(new Point(area.Left, area.Top)), FromDevice(new Point(area.Right, area.Bottom)));
        }

        private Point FromDevice(Point point)
        {
            var target = PresentationSource.FromVisual(this)?.CompositionTarget;
            return target != null ? target.TransformFromDevice.Transform(point) : point;
        }
    }
}
