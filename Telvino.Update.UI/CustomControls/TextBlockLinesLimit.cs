/*
 * Attached MaxLines and MinLines properties turn a line count into a pixel MaxHeight or MinHeight
 * on a TextBlock. Each change callback multiplies the count by GetLineHeight and writes the result
 * once. The height is therefore fixed at the moment the count changes: later changes to FontSize,
 * FontFamily or LineHeight do not recompute it. Elements that are not TextBlocks accept the value
 * but get no height.
 */
using System.Windows;
using System.Windows.Controls;

namespace Telvino.Update.UI.CustomControls
{
    public class TextBlockLinesLimit
    {
        public static readonly DependencyProperty MaxLinesProperty =
            DependencyProperty.RegisterAttached("MaxLines", typeof(int), typeof(TextBlockLinesLimit),
                new PropertyMetadata(0, OnMaxLinesPropertyChangedCallback));

        public static void SetMaxLines(DependencyObject element, int value) => element.SetValue(MaxLinesProperty, value);
        public static int GetMaxLines(DependencyObject element) => (int)element.GetValue(MaxLinesProperty);

        public static readonly DependencyProperty MinLinesProperty =
            DependencyProperty.RegisterAttached("MinLines", typeof(int), typeof(TextBlockLinesLimit),
                new PropertyMetadata(0, OnMinLinesPropertyChangedCallback));

        public static void SetMinLines(DependencyObject element, int value) => element.SetValue(MinLinesProperty, value);
        public static int GetMinLines(DependencyObject element) => (int)element.GetValue(MinLinesProperty);

        private static void OnMaxLinesPropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is TextBlock tb)
            {
                // Worked example: LineHeight left automatic, FontSize 12 and a font LineSpacing of
                // 1.2 give 14.4 per line, so MaxLines 3 yields MaxHeight 43.2.
                tb.MaxHeight = GetLineHeight(tb) * GetMaxLines(tb);
            }
        }

        private static void OnMinLinesPropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is TextBlock tb)
            {
                // Same computation as MaxLines, applied to MinHeight so a TextBlock reserves room
                // for the given number of lines.
                tb.MinHeight = GetLineHeight(tb) * GetMinLines(tb);
            }
        }

        // An unset (automatic) LineHeight is NaN; the font's line spacing gives the height then.
        private static double GetLineHeight(TextBlock tb) => double.IsNaN(tb.LineHeight) ? tb.FontSize * tb.FontFamily.LineSpacing : tb.LineHeight;
    }
}
