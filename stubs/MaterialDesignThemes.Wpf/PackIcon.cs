// Stand-in for the MaterialDesignThemes package, which NuGet does not serve here: the icon element
// and the switch's attached track brush that the designer's window uses.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf
{
    public enum PackIconKind
    {
        Plus,
    }

    /// <summary>
    /// Draws its Kind's shape, laid out on a 24 by 24 grid, stretched over its size in Foreground.
    /// </summary>
    public class PackIcon : Control
    {
        private static readonly Geometry PlusGeometry = Geometry.Parse("M10,4H14V10H20V14H14V20H10V14H4V10H10Z");

        public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
            nameof(Kind), typeof(PackIconKind), typeof(PackIcon),
            new FrameworkPropertyMetadata(PackIconKind.Plus, FrameworkPropertyMetadataOptions.AffectsRender));

        public PackIconKind Kind
        {
            get => (PackIconKind)GetValue(KindProperty);
            set => SetValue(KindProperty, value);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            var shape = PlusGeometry.Clone();
            shape.Transform = new ScaleTransform(ActualWidth / 24, ActualHeight / 24);
            drawingContext.DrawGeometry(Foreground, null, shape);
        }
    }

    public static class ToggleButtonAssist
    {
        /// <summary>
        /// The brush of a switch's track while it is checked.
        /// </summary>
        public static readonly DependencyProperty SwitchTrackOnBackgroundProperty = DependencyProperty.RegisterAttached(
            "SwitchTrackOnBackground", typeof(Brush), typeof(ToggleButtonAssist), new PropertyMetadata(Brushes.DodgerBlue));

        public static void SetSwitchTrackOnBackground(DependencyObject element, Brush value) =>
            element.SetValue(SwitchTrackOnBackgroundProperty, value);

        public static Brush GetSwitchTrackOnBackground(DependencyObject element) =>
            (Brush)element.GetValue(SwitchTrackOnBackgroundProperty);
    }
}
