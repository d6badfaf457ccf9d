/*
 * Represents one test entry in a device's executing-test list, whose status can be set directly or
 * derived from a TestMethodConclusion.
 */
using System.ComponentModel;
using TestsModule.Enums;

namespace Dravolix.ModuleTestTool.ViewModel.Interface
{
    /// <summary>
    /// Descriptions give each status its display label; NotRun is the zero value and so the
    /// default.
    /// </summary>
    public enum ExecutingTestStatus
    {
        [Description("Test not run")]
        NotRun,
        [Description("Test running")]
        Running,
        [Description("Test failed")]
        Failed,
        [Description("Test successful")]
        Succeeded,
    }

    public interface IExecutingTestViewModel
    {
        string Name { get; }
        string TestName { get; }
        ExecutingTestStatus Status { get; set; }
        void UpdateStatusFromConclusion(TestMethodConclusion testResult);
    }
}
