/*
 * WPF display helpers: two value converters for bindings and a panel that lays children out as
 * equal-width cards in rows.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace AstralAssistant;

public sealed class SelectionEqualsConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Both sides are turned into invariant-culture strings and compared ordinally, so 1 and
        // "1" are equal.
        return string.Equals(System.Convert.ToString(value, CultureInfo.InvariantCulture),
            System.Convert.ToString(parameter, CultureInfo.InvariantCulture), StringComparison.Ordinal);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only a true value writes the parameter back, converted to the source type; a nullable
        // source takes its underlying type, and an enum is parsed from the parameter's name or
        // number. Any other value returns DoNothing and leaves the source unchanged.
        var type = Nullable.GetUnderlyingType(targetType) ?? targetType;
        return value is true
            ? type.IsEnum
                ? Enum.Parse(type, System.Convert.ToString(parameter, CultureInfo.InvariantCulture)!)
                : System.Convert.ChangeType(parameter, type, CultureInfo.InvariantCulture)
            : Binding.DoNothing;
    }
}

public sealed class OrdinalConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Turns a zero-based index into a two-digit label: 0 gives "01" and 9 gives "10". A
        // non-int gives an empty string.
        return value is int i ? (i + 1).ToString("00", CultureInfo.InvariantCulture) : "";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}

public sealed class CardPanel : Panel
{
    public double MinimumCardWidth { get; set; } = 250;
    public int MaximumColumns { get; set; } = 3;

    int Columns(double width)
    {
        if (double.IsInfinity(width)) return 1;
        // With the defaults, width 800 gives 3 columns, 600 gives 2, and 100 gives 0, which is
        // clamped to 1.
        return Math.Max(1, Math.Min(MaximumColumns, (int)(width / MinimumCardWidth)));
    }

    protected override Size MeasureOverride(Size available)
    {
        // Unbounded width lays the cards out in one column at MinimumCardWidth and reports that
        // width.
        var columns = Columns(available.Width); var cardWidth = double.IsInfinity(available.Width) ? MinimumCardWidth : available.Width / columns; double height = 0;
        for (var i = 0; i < InternalChildren.Count; i += columns)
        {
            double rowHeight = 0;
            for (var j = i; j < Math.Min(i + columns, InternalChildren.Count); j++)
            {
                // Infinite height lets each card report its natural height, and the row takes the
                // tallest.
                InternalChildren[j].Measure(new Size(cardWidth, double.PositiveInfinity)); rowHeight = Math.Max(rowHeight, InternalChildren[j].DesiredSize.Height);
            }
            height += rowHeight;
        }
        return new(double.IsInfinity(available.Width) ? cardWidth : available.Width, height);
    }

    protected override Size ArrangeOverride(Size final)
    {
        var columns = Columns(final.Width); double cardWidth = final.Width / columns, y = 0;
        for (var i = 0; i < InternalChildren.Count; i += columns)
        {
            // Reuses the heights from measuring, so every card in a row is stretched to the row's
            // tallest one.
            var rowHeight = Enumerable.Range(i, Math.Min(columns, InternalChildren.Count - i)).Max(j => InternalChildren[j].DesiredSize.Height);
            for (var j = i; j < Math.Min(i + columns, InternalChildren.Count); j++)
                InternalChildren[j].Arrange(new Rect((j - i) * cardWidth, y, cardWidth, rowHeight));
            y += rowHeight;
        }
        return final;
    }
}
