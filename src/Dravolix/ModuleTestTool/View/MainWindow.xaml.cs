using System.Windows;

namespace Dravolix.ModuleTestTool.View
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml.
    /// </summary>
    /// <inheritdoc />
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Initialises a new instance of MainWindow.
        /// </summary>
        public MainWindow()
        {
            // Loads the window's XAML so its named elements and bindings exist.
            this.InitializeComponent();
        }
    }
}
