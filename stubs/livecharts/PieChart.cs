// Stand-in for LiveCharts 0.x (LiveCharts.Wpf.PieChart), which no registry here serves.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace LiveCharts.Wpf
{
    /// <summary>
    /// Draws each value of each PieSeries as a slice sized by its share of the total; a click on a
    /// slice raises DataClick with its point, and the DataTooltip shows the point under the pointer.
    /// </summary>
    public class PieChart : FrameworkElement
    {
        private SeriesCollection _series;
        private readonly List<Tuple<Geometry, ChartPoint>> _slices = new List<Tuple<Geometry, ChartPoint>>();

        public static readonly DependencyProperty InnerRadiusProperty =
            DependencyProperty.Register(nameof(InnerRadius), typeof(double), typeof(PieChart),
                new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

        public double InnerRadius
        {
            get { return (double)GetValue(InnerRadiusProperty); }
            set { SetValue(InnerRadiusProperty, value); }
        }

        /// <summary>
        /// DataTooltip defaults to null in this stub, so no tooltip shows until a control
        /// implementing IChartTooltip is set, unlike LiveCharts, which gives each chart a default
        /// tooltip.
        /// </summary>
        public static readonly DependencyProperty DataTooltipProperty =
            DependencyProperty.Register(nameof(DataTooltip), typeof(UserControl), typeof(PieChart));

        public UserControl DataTooltip
        {
            get { return (UserControl)GetValue(DataTooltipProperty); }
            set { SetValue(DataTooltipProperty, value); }
        }

        public event DataClickHandler DataClick;

        /// <summary>
        /// Series is a plain property in this stub, so a WPF binding cannot target it, unlike
        /// LiveCharts, where it is a dependency property.
        /// </summary>
        public SeriesCollection Series
        {
            get { return _series; }
            set
            {
                if (_series != null)
                {
                    _series.CollectionChanged -= Series_CollectionChanged;
                }
                _series = value;
                if (_series != null)
                {
                    _series.CollectionChanged += Series_CollectionChanged;
                }
                InvalidateVisual();
            }
        }

        private void Series_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            _slices.Clear();
            var points = (_series ?? new SeriesCollection()).OfType<PieSeries>()
                .Where(s => s.Values != null)
                .SelectMany(s => s.Values.Items.Select(i => new { Series = s, Point = new ChartPoint { Instance = i, Y = Charting.ValueOf(i), SeriesView = s } }))
                .Where(p => p.Point.Y > 0)
                .ToList();
            double total = points.Sum(p => p.Point.Y);
            double radius = Math.Min(ActualWidth, ActualHeight) / 2;
            if (total <= 0 || radius <= 0)
            {
                return;
            }

            var center = new Point(ActualWidth / 2, ActualHeight / 2);
            double start = -90;
            foreach (var p in points)
            {
                p.Point.Participation = p.Point.Y / total;
                double sweep = p.Point.Participation * 360;
                Geometry slice = sweep >= 360
                    ? (Geometry)new EllipseGeometry(center, radius, radius)
                    : Slice(center, radius, start, sweep);
                if (InnerRadius > 0)
                {
                    slice = new CombinedGeometry(GeometryCombineMode.Exclude, slice, new EllipseGeometry(center, InnerRadius, InnerRadius));
                }
                var pen = p.Series.Stroke != null ? new Pen(p.Series.Stroke, p.Series.StrokeThickness) : null;
                dc.DrawGeometry(p.Series.Fill ?? Brushes.Gray, pen, slice);
                _slices.Add(Tuple.Create(slice, p.Point));
                start += sweep;
            }
        }

        private static Geometry Slice(Point center, double radius, double startAngle, double sweep)
        {
            Func<double, Point> at = a => new Point(center.X + radius * Math.Cos(a * Math.PI / 180), center.Y + radius * Math.Sin(a * Math.PI / 180));
            var figure = new PathFigure { StartPoint = center, IsClosed = true };
            figure.Segments.Add(new LineSegment(at(startAngle), true));
            figure.Segments.Add(new ArcSegment(at(startAngle + sweep), new Size(radius, radius), 0, sweep > 180, SweepDirection.Clockwise, true));
            var geometry = new PathGeometry();
            geometry.Figures.Add(figure);
            return geometry;
        }

        private ChartPoint PointAt(Point position)
        {
            return _slices.LastOrDefault(s => s.Item1.FillContains(position))?.Item2;
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            var point = PointAt(e.GetPosition(this));
            if (point != null)
            {
                DataClick?.Invoke(this, point);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var tooltip = DataTooltip as IChartTooltip;
            if (tooltip == null)
            {
                return;
            }
            var point = PointAt(e.GetPosition(this));
            if (point != null)
            {
                tooltip.Data = new TooltipData { Points = new List<ChartPoint> { point } };
                ToolTip = DataTooltip;
            }
            else
            {
                ToolTip = null;
            }
        }
    }
}
