// Stand-in for the Syncfusion WPF ColorPicker, which no registry here serves: only the members
// that BelviLin's column headers use. It is a list of the named WPF colours with a two-way
// bindable Color, raising SelectedBrushChanged when the user picks one.
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Syncfusion.Windows.Tools.Controls;

public class SelectedBrushChangedEventArgs : EventArgs
{
    public SelectedBrushChangedEventArgs(Brush newBrush)
    {
        NewBrush = newBrush;
    }

    public Brush NewBrush { get; }
}

public class ColorPicker : ComboBox
{
    public static readonly DependencyProperty ColorProperty = DependencyProperty.Register(
        nameof(Color), typeof(Color), typeof(ColorPicker),
        new FrameworkPropertyMetadata(Colors.Black, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            (d, e) => ((ColorPicker)d).SelectedItem = (Color)e.NewValue));

    public ColorPicker()
    {
        // Only these distinct named WPF colours can be picked, whereas the Syncfusion picker also
        // lets the user choose colours outside any fixed list.
        ItemsSource = typeof(Colors).GetProperties(BindingFlags.Public | BindingFlags.Static)
            .Select(p => (Color)p.GetValue(null)!).Distinct().ToList();
        ItemTemplate = new DataTemplate
        {
            VisualTree = new FrameworkElementFactory(typeof(Border))
        };
        ItemTemplate.VisualTree.SetValue(WidthProperty, 16.0);
        ItemTemplate.VisualTree.SetValue(HeightProperty, 12.0);
        ItemTemplate.VisualTree.SetBinding(Border.BackgroundProperty,
            new System.Windows.Data.Binding { Converter = new ColorToBrushConverter() });
        SelectedItem = Color;
    }

    public Color Color
    {
        get => (Color)GetValue(ColorProperty);
        set => SetValue(ColorProperty, value);
    }

    public event EventHandler<SelectedBrushChangedEventArgs> SelectedBrushChanged;

    protected override void OnSelectionChanged(SelectionChangedEventArgs e)
    {
        base.OnSelectionChanged(e);
        if (SelectedItem is not Color picked || picked == Color) return;

        Color = picked;
        SelectedBrushChanged?.Invoke(this, new SelectedBrushChangedEventArgs(new SolidColorBrush(picked)));
    }

    private sealed class ColorToBrushConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
            new SolidColorBrush((Color)value);

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
