// Stand-in for the maker's tests module (TestsModule.Enums).
namespace TestsModule.Enums
{
    public enum TypeOfMessage
    {
        Info,
        Warning,
        Response_Ok,
        Response_Error,
    }

    public enum FixtureControlWaitEvent
    {
        None,
        WaitForInsertedFinger,
        WaitForRemovedFinger,
    }

    public enum TestMethodConclusion
    {
        NotRun,
        Success,
        Failure,
        Error,
    }

    public enum TestImageType
    {
        TestImage,
        Capacitance,
        DriveValues,
    }

    public enum UserDecision
    {
        Accept,
        Reject,
        Timeout,
        Abort,
    }
}
