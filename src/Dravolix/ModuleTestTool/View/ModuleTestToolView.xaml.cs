using System.Windows.Controls;

namespace Dravolix.ModuleTestTool.View
{
    /// <summary>
    /// Interaction logic for ModuleTestToolView.xaml.
    /// </summary>
    /// <inheritdoc />
    public partial class ModuleTestToolView : UserControl
    {
        /// <summary>
        /// Initialises a new instance of ModuleTestToolView.
        /// </summary>
        public ModuleTestToolView()
        {
            // Loads the view's XAML so its named elements and bindings exist.
            this.InitializeComponent();
        }
    }
}
