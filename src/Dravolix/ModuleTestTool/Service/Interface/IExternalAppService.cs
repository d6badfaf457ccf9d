/*
 * Opens a folder outside the application, given its path.
 */
namespace Dravolix.ModuleTestTool.Service.Interface
{
    public interface IExternalAppService
    {
        void OpenFolder(string folder);
    }
}
