/*
 * Rich text box whose Text property returns its entire document as plain text.
 */
namespace Mirara.Desktop {
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;

    public sealed class ActivityLogView : RichTextBox {
        public new string Text => new TextRange(Document.ContentStart, Document.ContentEnd).Text;
    }
}
