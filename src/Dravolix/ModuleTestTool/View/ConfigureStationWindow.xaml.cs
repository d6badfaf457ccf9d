using System.Windows;

namespace Dravolix.ModuleTestTool.View
{
    /// <summary>
    /// Interaction logic for ConfigureStationWindow.xaml.
    /// </summary>
    /// <inheritdoc />
    public partial class ConfigureStationWindow : Window
    {
        /// <summary>
        /// Initialises a new instance of ConfigureStationWindow.
        /// </summary>
        public ConfigureStationWindow()
        {
            // Loads the window's XAML so its named elements and bindings exist.
            this.InitializeComponent();
        }
    }
}
