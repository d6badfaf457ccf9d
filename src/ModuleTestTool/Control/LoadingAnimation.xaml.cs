using System.Windows.Controls;

namespace ModuleTestTool.Control
{
    /// <summary>
    /// Interaction logic for LoadingAnimation.xaml
    /// </summary>
    public partial class LoadingAnimation : UserControl
    {
        /// <summary>
        /// Loading animation built from Block elements; the storyboard starts when the control
        /// loads.
        /// </summary>
        public LoadingAnimation()
        {
            InitializeComponent();
        }
    }
}
