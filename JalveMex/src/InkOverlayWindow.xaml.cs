using System.Windows;
using System.Windows.Controls;

namespace JalveMex
{
    public partial class InkOverlayWindow : Window
    {
        public InkOverlayWindow()
        {
            InitializeComponent();
            this.Left = 0;
            this.Top = 0;
            // Covers only the primary screen, anchored at its top-left corner at 0,0.
            this.Width = SystemParameters.PrimaryScreenWidth;
            this.Height = SystemParameters.PrimaryScreenHeight;
        }

        public InkCanvas Canvas
        {
            get { return OverlayInkCanvas; }
        }
    }
}
