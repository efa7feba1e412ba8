// Stand-in for DynamicDataDisplay's LineGraph and AddLineGraph (the package is not served here):
// the source's points as one line, scaled to fill the graph and redrawn as points arrive.
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Microsoft.Research.DynamicDataDisplay.DataSources;

namespace Microsoft.Research.DynamicDataDisplay
{
    public class LineGraph : FrameworkElement
    {
        ObservableDataSource<Point> dataSource;
        Pen pen;

        public LineGraph()
        {
        }

        public LineGraph(ObservableDataSource<Point> dataSource, Color color, double thickness)
        {
            this.dataSource = dataSource;
            pen = new Pen(new SolidColorBrush(color), thickness);
            dataSource.Collection.CollectionChanged += (sender, e) => InvalidateVisual();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            if (dataSource == null || dataSource.Collection.Count < 2)
            {
                return;
            }
            var points = dataSource.Collection;
            double minX = points.Min(p => p.X), maxX = points.Max(p => p.X);
            double minY = points.Min(p => p.Y), maxY = points.Max(p => p.Y);
            double width = maxX > minX ? maxX - minX : 1, height = maxY > minY ? maxY - minY : 1;
            var geometry = new StreamGeometry();
            using (StreamGeometryContext context = geometry.Open())
            {
                // Scales to this graph's own bounds, unlike DynamicDataDisplay, which maps points
                // through the plotter's shared viewport.
                var scaled = points.Select(p => new Point((p.X - minX) / width * RenderSize.Width, (maxY - p.Y) / height * RenderSize.Height)).ToList();
                context.BeginFigure(scaled[0], false, false);
                context.PolyLineTo(scaled.Skip(1).ToList(), true, false);
            }
            drawingContext.DrawGeometry(null, pen, geometry);
        }
    }

    public static class Plotter2DExtensions
    {
        public static LineGraph AddLineGraph(this ChartPlotter plotter, ObservableDataSource<Point> pointSource, Color lineColor, double lineThickness, string description)
        {
            // The description becomes a tooltip here; DynamicDataDisplay shows it in the legend.
            var graph = new LineGraph(pointSource, lineColor, lineThickness) { ToolTip = description };
            plotter.Children.Add(graph);
            return graph;
        }
    }
}
