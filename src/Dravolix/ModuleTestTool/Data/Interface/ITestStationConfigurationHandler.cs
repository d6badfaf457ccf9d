/*
 * Loads and saves the test station configuration; Write reports success as a bool.
 */
namespace Dravolix.ModuleTestTool.Data.Interface
{
    public interface ITestStationConfigurationHandler
    {
        ITestStationConfiguration Read();
        bool Write(ITestStationConfiguration testStationConfiguration);
    }
}
