using System.Windows.Controls;

namespace Dravolix.ModuleTestTool.View
{
    /// <summary>
    /// Interaction logic for ConnectedDeviceView.xaml.
    /// </summary>
    /// <inheritdoc />
    public partial class ConnectedDeviceView : UserControl
    {
        /// <summary>
        /// Initialises a new instance of ConnectedDeviceView.
        /// </summary>
        public ConnectedDeviceView()
        {
            // Loads the view's XAML so its named elements and bindings exist.
            this.InitializeComponent();
        }
    }
}
