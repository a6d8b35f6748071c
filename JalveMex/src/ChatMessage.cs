using System.Windows;
using System.Windows.Media;

namespace JalveMex
{
    /// <summary>
    /// One chat bubble, bound by the chat list's item template in MainWindow.xaml.
    /// </summary>
    public class ChatMessage
    {
        public string Author { get; set; }
        public string Message { get; set; }
        public string Timestamp { get; set; }
        public Brush Background { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; }
    }
}
