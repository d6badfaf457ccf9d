using ModuleTestTool.Views;
using System.Windows;

namespace ModuleTestTool
{
    // ReSharper disable once PartialTypeWithSinglePart
    public partial class App : Application
    {
        public void InitializeComponent()
        {
            StartupUri = new System.Uri("Views/ModuleTestToolGui.xaml", System.UriKind.Relative);
        }

        [System.STAThreadAttribute()]
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public static void Main()
        {
            var app = new App();
            app.InitializeComponent();
            app.Run();
        }
    }
}
