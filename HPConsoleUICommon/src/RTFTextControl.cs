using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace HPConsoleUICommon
{
    /// <summary>
    /// A read-only text box for a long text such as an agreement or a help page, given as RTF or
    /// as plain text.
    /// </summary>
    public class RTFTextControl : RichTextBox
    {
        public RTFTextControl()
        {
            IsReadOnly = true;
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        }

        public void loadDoc(string text)
        {
            Document = new FlowDocument();
            TextRange range = new TextRange(Document.ContentStart, Document.ContentEnd);
            if (text != null && text.TrimStart().StartsWith(@"{\rtf"))
            {
                range.Load(new MemoryStream(Encoding.ASCII.GetBytes(text)), DataFormats.Rtf);
            }
            else
            {
                range.Text = text ?? string.Empty;
            }
        }
    }
}
