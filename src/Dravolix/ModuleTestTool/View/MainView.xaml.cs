using System.Windows.Controls;

namespace Dravolix.ModuleTestTool.View
{
    /// <summary>
    /// Interaction logic for MainView.xaml.
    /// </summary>
    /// <inheritdoc />
    public partial class MainView : UserControl
    {
        /// <summary>
        /// Initialises a new instance of MainView.
        /// </summary>
        public MainView()
        {
            // Loads the view's XAML so its named elements and bindings exist.
            this.InitializeComponent();
        }
    }
}
