// Stand-in for DynamicDataDisplay's AxisGrid (the package is not served here): the plot area's
// background and border, with grid lines in its Foreground.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Microsoft.Research.DynamicDataDisplay
{
    public class AxisGrid : Control
    {
        const int Lines = 10;

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == BackgroundProperty || e.Property == ForegroundProperty || e.Property == BorderBrushProperty)
            {
                InvalidateVisual();
            }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            drawingContext.DrawRectangle(Background, new Pen(BorderBrush, 1), new Rect(RenderSize));
            var pen = new Pen(Foreground, 0.5);
            // Ten evenly spaced lines each way, whatever the data, unlike DynamicDataDisplay's
            // AxisGrid, which draws its lines at the axes' ticks.
            for (int i = 1; i < Lines; i++)
            {
                double x = RenderSize.Width * i / Lines;
                double y = RenderSize.Height * i / Lines;
                drawingContext.DrawLine(pen, new Point(x, 0), new Point(x, RenderSize.Height));
                drawingContext.DrawLine(pen, new Point(0, y), new Point(RenderSize.Width, y));
            }
        }
    }
}
