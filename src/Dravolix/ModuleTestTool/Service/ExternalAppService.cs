/*
 * Opens a folder by passing its path to Process.Start as a shell target.
 */
using System.Diagnostics;
using Dravolix.ModuleTestTool.Service.Interface;

namespace Dravolix.ModuleTestTool.Service
{
    public class ExternalAppService : IExternalAppService
    {
        public void OpenFolder(string folder)
        {
            Process.Start(folder);
        }
    }
}
