/*
 * Code-behind for the image control view; its constructor only loads the XAML-defined components.
 */
namespace Dravolix.ModuleTestTool.View
{
    using System.Windows.Controls;

    /// <summary>
    /// ImageControlView.xaml 的互動邏輯
    /// </summary>
    public partial class ImageControlView : UserControl
    {
        public ImageControlView()
        {
            InitializeComponent();
        }
    }
}
