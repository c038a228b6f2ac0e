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
            RichTextBox d = sender as RichTextBox;
            bool p = false;
            StringBuilder s = new StringBuilder();
            StringBuilder x = new StringBuilder();
            string m;
            string o;

            if (d == null) return;
            m = "<Run Foreground=\"Black\">{0}</Run>";
            o = "<Bold Foreground=\"Blue\">{0}</Bold>";
            string v = e.NewValue as string ?? string.Empty;
            for (int i = 0; i < v.Length; i++)
            {
                char c = v[i];
                // Opening a bracket flushes the plain text gathered so far as a black run and sets
                // p; execution then falls through to the next check, which appends the '[' itself.
                if (c == '[' && !p)
                {
                    if (s.Length > 0)
                        x.AppendFormat(m, System.Security.SecurityElement.Escape(s.ToString()));
                    s.Clear();
                    p = true;
                }
                // Also catches a second '[' while a bracket is already open, keeping it as literal
                // text inside the same bold part.
                if (c == '[' && p)
                {
                    s.Append(c);
                    continue;
                }
                // A ']' outside brackets gets no special handling and stays plain text.
                if (c == ']' && p)
                {
                    s.Append(c);
                    x.AppendFormat(o, System.Security.SecurityElement.Escape(s.ToString()));
                    s.Clear();
                    p = false;
                    continue;
                }
                s.Append(c);
            }
            // Text left after the loop, including an unclosed '[' part, is emitted as a plain
            // black run. For example, "a [b] c" gives Run "a ", Bold "[b]", Run " c".
            if (s.Length > 0)
                x.AppendFormat(m, System.Security.SecurityElement.Escape(s.ToString()));
            string content = @"<Section xml:space=""preserve"" xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""><Paragraph>" +
                x.ToString() + @"</Paragraph></Section>";
            TextRange textRange = new TextRange(d.Document.ContentStart, d.Document.ContentEnd);
            System.IO.MemoryStream stream = new System.IO.MemoryStream(Encoding.UTF8.GetBytes(content));
            textRange.Load(stream, DataFormats.Xaml);
        }
    }

    public class StringToVisibilityConverter : BaseValueConverter<StringToVisibilityConverter>
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null, non-string or blank values give Hidden, so the element keeps its layout space.
            return string.IsNullOrWhiteSpace(value as string) ? Visibility.Hidden : Visibility.Visible;
        }

        public override object ConvertBack(object value, Type targetType, object parameter,
            CultureInfo culture)
        {
            return value;
        }
    }
}
