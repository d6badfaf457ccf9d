/*
 * Logs the application start when constructed and exposes a window title built from the fixed tool
 * name and the CommonHelper version, recomputed on each read.
 */
using System;
using Dravolix.ModuleTestTool.ViewModel.Interface;
using GalaSoft.MvvmLight;
using Logger;
using ModuleTestTool.Helpers;

namespace Dravolix.ModuleTestTool.ViewModel
{
    public class MainWindowModel : ViewModelBase, IMainWindowModel
    {

        public MainWindowModel(ILog log)
        {
            if (log == null) throw new ArgumentNullException(nameof(log));

            log.Info("== Module Test Tool Started ==");
        }

        public string Title => GetTitle();

        private static string GetTitle()
        {
            // Build title:
            return $"Module Test Tool {CommonHelper.Version}";
        }
    }
}
