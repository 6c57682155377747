/*
 * Draws a rectangle outline around an adorned element and, once the adorner is loaded, pulses its
 * own opacity forever. The pen is a dependency property that defaults to a light gray stroke one
 * unit wide. A null pen stops the drawing, but the opacity animation keeps running.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace BuildingDesign.Tutorials
{
    public class HighlightAdorner : Adorner
    {
        public HighlightAdorner(UIElement adornedElement) : base(adornedElement)
        {
            Loaded += OnLoaded;
        }
        
        public Pen Pen
        {
            get => (Pen)GetValue(PenProperty);
            set => SetValue(PenProperty, value);
        }

        public static readonly DependencyProperty PenProperty =
            DependencyProperty.Register("Pen", typeof(Pen), typeof(HighlightAdorner), new PropertyMetadata(new Pen(Brushes.LightGray, 1.0)));

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Each fade takes one second. AutoReverse makes one cycle (1 to 0.25 and back to 1)
            // last two seconds, and the cubic ease softens both ends.
            DoubleAnimation a = new DoubleAnimation { From = 1, To = 0.25, Duration = new Duration(System.TimeSpan.FromSeconds(1)), AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut } };
            Storyboard story = new Storyboard();
            story.Children.Add(a);
            Storyboard.SetTarget(story, this);
            Storyboard.SetTargetProperty(a, new PropertyPath(OpacityProperty));
            story.Begin(this);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            Pen pen = Pen;
            if (pen == null)
            {
                return;
            }
            // The rectangle starts at the adorner's origin and spans the element's render size, so
            // it traces the element's bounds.
            var adornedElementRect = new Rect(AdornedElement.RenderSize);
            drawingContext.DrawRectangle(null, pen, adornedElementRect);
        }
    }
}
