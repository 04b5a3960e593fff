/*
 * Describes one table column: its name, display order, visibility, trace colour and an optional
 * header text that starts as an empty string.
 */
using System.Windows.Media;

namespace BelviLin.Models;

public class ColumnDefinition
{
    public ColumnDefinition(string styleName, int order, bool isVisible = false)
    {
        Name = styleName;
        Order = order;
        IsVisible = isVisible;
        CustomHeaderText = string.Empty;
    }

    public string Name { get; set; }
    public int Order { get; set; }
    public bool IsVisible { get; set; }
    public Color TraceColor { get; set; }
    public string CustomHeaderText { get; set; }
}
