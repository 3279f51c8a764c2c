/*
 * A templated control that draws a pie slice of an ellipse filling its arranged size. The template
 * supplies a path figure, an arc segment and a line segment by part name. On each arrange pass the
 * figure starts on the ellipse at Origin, the arc runs for FillAmount of a full turn, and the line
 * ends at the centre. Origin and FillAmount are fractions of a turn, and changing either one
 * invalidates arrange so the points are computed again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace IxbeTor.Controls
{
    public class PartialEllipse : Control
    {
        // Local state
        private PathFigure _Figure;
        private ArcSegment _Arc;
        private LineSegment _Line;
        private static double TWO_PI = Math.PI * 2d;
        private static double HALF_PI = Math.PI / 2d;

        /// <summary>
        /// Apply Style Template

        public override void OnApplyTemplate()
        {
            // ArrangeOverride uses all three parts without a null check, so the template must
            // supply parts with these names and types.
            _Figure = GetTemplateChild("PART_Figure") as PathFigure;
            _Arc = GetTemplateChild("PART_Arc") as ArcSegment;
            _Line = GetTemplateChild("PART_Line") as LineSegment;
            base.OnApplyTemplate();
        }

        /// <summary>
        /// Override ArrangeOverride

        protected override System.Windows.Size ArrangeOverride(System.Windows.Size finalSize)
        {
            // Arrange Size
            double renderRadiusX = finalSize.Width / 2d;
            // The radii are half the arranged size, so the ellipse touches all four edges and its
            // centre is at (radiusX, radiusY).
            double renderRadiusY = finalSize.Height / 2d;

            // Starting Point
            double startAngle = -HALF_PI + (Origin * TWO_PI);
            // Angles start at -π/2, the top of the ellipse, because screen y grows downward;
            // Origin 0.25 moves the start to angle 0, the right edge.
            _Figure.StartPoint = new Point(
                renderRadiusX + (Math.Cos(startAngle) * renderRadiusX),
                renderRadiusY + (Math.Sin(startAngle) * renderRadiusY));

            // Ending point
            double endAngle = -HALF_PI + (Origin * TWO_PI) + (Math.Min(FillAmount, .99999) * TWO_PI);
            // FillAmount is capped just below 1 because an arc whose end point equals its start
            // draws nothing; with the defaults (0.25, Origin 0) on a 100x100 size, the end angle
            // is 0 and the point is (100, 50).
            _Arc.Point = new Point(
                renderRadiusX + (Math.Cos(endAngle) * renderRadiusX),
                renderRadiusY + (Math.Sin(endAngle) * renderRadiusY));
            // The arc's size is the two radii; IsLargeArc is then set when the sweep passes half a
            // turn, so FillAmount 0.6 sweeps 1.2π and takes the large arc.
            _Arc.Size = new Size(renderRadiusX, renderRadiusY);

            // Large?
            _Arc.IsLargeArc = endAngle - startAngle > Math.PI;

            // End Point
            _Line.Point = new Point(renderRadiusX, renderRadiusY);

            // Base
            return base.ArrangeOverride(finalSize);
        }

        /// <summary>
        /// FillAmount Definition

        public double FillAmount
        {
            get { return (double)GetValue(FillAmountProperty); }
            set { SetValue(FillAmountProperty, value); }
        }
        /// <summary>
        /// Defaults to a quarter turn. The callback invalidates arrange because the points are
        /// computed only in ArrangeOverride; values above 0.99999 draw as 0.99999.
        /// </summary>
        public static readonly DependencyProperty FillAmountProperty =
            DependencyProperty.Register("FillAmount",
                                        typeof(double),
                                        typeof(PartialEllipse),
                                        new PropertyMetadata(
                                                .25,
                                                delegate(DependencyObject sender, DependencyPropertyChangedEventArgs e)
                                                {
                                                    // Notify control that Arrange requirements have changed
                                                    (sender as PartialEllipse).InvalidateArrange();
                                                }));

        /// Fill Definition

        public Brush Fill
        {
            get { return (Brush)GetValue(FillProperty); }
            set { SetValue(FillProperty, value); }
        }
        /// <summary>
        /// Defaults to a red solid brush; there is no change callback, so changing it does not
        /// re-run arrange.
        /// </summary>
        public static readonly DependencyProperty FillProperty =
            DependencyProperty.Register("Fill",
                                        typeof(Brush),
                                        typeof(PartialEllipse),
                                        new PropertyMetadata(
                                                new SolidColorBrush(Colors.Red)));
        

        /// Origin DependencyProperty

        public double Origin
        {
            get { return (double)GetValue(OriginProperty); }
            set { SetValue(OriginProperty, value); }
        }
        /// <summary>
        /// Defaults to 0, the top of the ellipse; 0.5 starts the slice at the bottom.
        /// </summary>
        public static readonly DependencyProperty OriginProperty =
            DependencyProperty.Register("Origin",
                                        typeof(double),
                                        typeof(PartialEllipse),
                                        new PropertyMetadata(
                                            0d,
                                            delegate(DependencyObject sender, DependencyPropertyChangedEventArgs e)
                                            {
                                                // Notify control that Arrange requirements have changed
                                                (sender as PartialEllipse).InvalidateArrange();
                                            }
                                        ));
    }
}
