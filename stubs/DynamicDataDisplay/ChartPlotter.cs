// Stand-in for DynamicDataDisplay's ChartPlotter (the package is not served here): the axis
// titles at the left and bottom edges, and the line graphs over an AxisGrid in the rest.
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://research.microsoft.com/DynamicDataDisplay/1.0", "Microsoft.Research.DynamicDataDisplay")]

namespace Microsoft.Research.DynamicDataDisplay
{
    [ContentProperty("Children")]
    public class ChartPlotter : ContentControl
    {
        readonly DockPanel layout = new DockPanel();
        readonly Grid plotArea = new Grid();

        public ChartPlotter()
        {
            AxisGrid = new AxisGrid();
            Viewport = new Viewport2D(plotArea);
            plotArea.Children.Add(AxisGrid);
            layout.Children.Add(plotArea);
            var border = new Border { BorderThickness = new Thickness(1), Child = layout };
            border.SetBinding(Border.BackgroundProperty, new Binding("Background") { Source = this });
            border.SetBinding(Border.BorderBrushProperty, new Binding("BorderBrush") { Source = this });
            Content = border;
            Children = new ObservableCollection<UIElement>();
            Children.CollectionChanged += Children_CollectionChanged;
        }

        public ObservableCollection<UIElement> Children { get; private set; }

        public AxisGrid AxisGrid { get; private set; }

        public Viewport2D Viewport { get; private set; }

        public VerticalAxis MainVerticalAxis { get; set; }

        public HorizontalIntegerAxis MainHorizontalAxis { get; set; }

        /// <summary>
        /// Titles are docked at their edge, in front of the plot area; anything else is drawn
        /// over the AxisGrid.
        /// </summary>
        private void Children_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (UIElement child in e.OldItems)
                {
                    layout.Children.Remove(child);
                    plotArea.Children.Remove(child);
                }
            }
            if (e.NewItems != null)
            {
                foreach (UIElement child in e.NewItems)
                {
                    if (child is VerticalAxisTitle || child is HorizontalAxisTitle)
                    {
                        DockPanel.SetDock(child, child is VerticalAxisTitle ? Dock.Left : Dock.Bottom);
                        layout.Children.Insert(0, child);
                    }
                    else
                    {
                        plotArea.Children.Add(child);
                    }
                }
            }
        }
    }

    /// <summary>
    /// The visible area. The line graphs always scale their points to the area, so fitting
    /// redraws them.
    /// </summary>
    public class Viewport2D
    {
        readonly Panel plotArea;

        public Viewport2D(Panel plotArea)
        {
            this.plotArea = plotArea;
        }

        /// <summary>
        /// Only redraws the children; in DynamicDataDisplay, FitToView sets the shared visible
        /// rectangle to the data's bounds.
        /// </summary>
        public void FitToView()
        {
            foreach (UIElement child in plotArea.Children)
            {
                child.InvalidateVisual();
            }
        }
    }

    /// <summary>
    /// Empty here, drawing no ticks or numbers, unlike DynamicDataDisplay, whose axes render them.
    /// </summary>
    public class VerticalAxis : Control
    {
    }

    public class HorizontalIntegerAxis : Control
    {
    }

    public class VerticalAxisTitle : ContentControl
    {
        public VerticalAxisTitle()
        {
            VerticalAlignment = VerticalAlignment.Center;
            LayoutTransform = new System.Windows.Media.RotateTransform(-90);
        }
    }

    public class HorizontalAxisTitle : ContentControl
    {
        public HorizontalAxisTitle()
        {
            HorizontalAlignment = HorizontalAlignment.Center;
        }
    }
}
