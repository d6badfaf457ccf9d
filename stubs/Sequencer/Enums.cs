// Stand-in for the maker's test sequencer (Sequencer.Enums).
namespace Sequencer.Enums
{
    /// <summary>
    /// The parts of a run, in the order the sequencer runs them.
    /// </summary>
    public enum SequenceType
    {
        ControlTests,
        Test,
        CustomerTests,
    }

    public enum ProductionMode
    {
        Simple,
    }

    public enum UniqueModuleIdSetting
    {
        ReadFromSensor,
        EnterOrScanInSensorTestApp,
    }

    public enum LogFileSavingSetting
    {
        SaveAll,
        SaveFailedOnly,
        DoNotSave,
    }
}
