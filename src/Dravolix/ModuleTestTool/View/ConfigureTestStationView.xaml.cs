using System.Windows.Controls;

namespace Dravolix.ModuleTestTool.View
{
    /// <summary>
    /// Interaction logic for ConfigureTestStationView.xaml.
    /// </summary>
    /// <inheritdoc />
    public partial class ConfigureTestStationView : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigureTestStationView"/> class.
        /// </summary>
        public ConfigureTestStationView()
        {
            // Loads the view's XAML so its named elements and bindings exist.
            this.InitializeComponent();
        }
    }
}
