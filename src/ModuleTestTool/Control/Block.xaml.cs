using System.Windows.Controls;

namespace ModuleTestTool.Control
{
    /// <summary>
    /// Interaction logic for Block.xaml
    /// </summary>
    public partial class Block : UserControl
    {
        public Block()
        {
            InitializeComponent();
        }
    }
}
