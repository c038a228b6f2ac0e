/*
 * Turns a bound string into formatted rich text, and maps strings to visibility. When the attached
 * value changes on a RichTextBox, the text is split at square-bracket pairs. Bracketed parts,
 * brackets included, become blue bold elements and the rest become black runs, each XML-escaped.
 * These are wrapped in a Section and Paragraph XAML document that is loaded over the box's whole
 * content. The converter hides an element unless its value is a non-blank string.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace IxviVex.UI
{
    public class RichTextProperty : BaseAttachedProperty<RichTextProperty, string>
    {
        public override void OnValueChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            RichTextBox richTextBox = sender as RichTextBox;
            // Once a '[' is open, a further '[' is kept as text inside the same bold segment
            // rather than starting a new one.
            bool inBrackets = false;
            StringBuilder segment = new StringBuilder();
            StringBuilder xaml = new StringBuilder();
            string runFormat;
            string boldFormat;

            // Values set on any other kind of element are ignored.
            if (richTextBox == null) return;
            runFormat = "<Run Foreground=\"Black\">{0}</Run>";
            boldFormat = "<Bold Foreground=\"Blue\">{0}</Bold>";
            // A null value becomes empty, producing an empty paragraph that clears the box.
            string text = e.NewValue as string ?? string.Empty;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // Opening a bracket flushes the plain text gathered so far as a black run and sets
                // inBrackets; execution then falls through to the next check, which appends the '[' itself.
                if (c == '[' && !inBrackets)
                {
                    if (segment.Length > 0)
                        xaml.AppendFormat(runFormat, System.Security.SecurityElement.Escape(segment.ToString()));
                    segment.Clear();
                    inBrackets = true;
                }
                if (c == '[' && inBrackets)
                {
                    segment.Append(c);
                    continue;
                }
                // Example: "a [b] c" yields Run "a ", Bold "[b]", Run " c".
                if (c == ']' && inBrackets)
                {
                    segment.Append(c);
                    xaml.AppendFormat(boldFormat, System.Security.SecurityElement.Escape(segment.ToString()));
                    segment.Clear();
                    inBrackets = false;
                    continue;
                }
                segment.Append(c);
            }
            // An unclosed bracket, as in "x [y", is flushed as a plain black run, not bold.
            if (segment.Length > 0)
                xaml.AppendFormat(runFormat, System.Security.SecurityElement.Escape(segment.ToString()));
            // xml:space preserve keeps spaces at segment edges, and the namespace lets the XAML
            // loader resolve Section, Run and Bold.
            string content = @"<Section xml:space=""preserve"" xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""><Paragraph>" +
                xaml.ToString() + @"</Paragraph></Section>";
            // The range spans the whole document, so Load replaces all existing content.
            TextRange textRange = new TextRange(richTextBox.Document.ContentStart, richTextBox.Document.ContentEnd);
            System.IO.MemoryStream stream = new System.IO.MemoryStream(Encoding.UTF8.GetBytes(content));
            textRange.Load(stream, DataFormats.Xaml);
        }
    }

    public class StringToVisibilityConverter : BaseValueConverter<StringToVisibilityConverter>
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Non-string values also give Hidden, which keeps the element's layout space, unlike
            // Collapsed.
            return string.IsNullOrWhiteSpace(value as string) ? Visibility.Hidden : Visibility.Visible;
        }

        public override object ConvertBack(object value, Type targetType, object parameter,
            CultureInfo culture)
        {
            // No reverse conversion is done; the value is returned as is.
            return value;
        }
    }
}
