/*
 * Code-behind that only loads the control's XAML layout.
 */
using System.Windows.Controls;

namespace ModuleTestTool.Views
{
    public partial class ImageControl : UserControl
    {
        public ImageControl()
        {
            InitializeComponent();
        }
    }
}
