using System.ComponentModel;

namespace ModuleTestTool.Views
{
      /// <summary>
      /// Represent the status of a step/test
      /// </summary>
    public enum TestStatus
    {
        /// <summary>
        /// Descriptions hold the text shown for each status; the numeric values are fixed
        /// explicitly.
        /// </summary>
        [Description("No previous test")]
        NoPreviousTest = 0,

        [Description("Test running")]
        Running = 1,

        [Description("Test successful")]
        Successful = 2,

        [Description("Test failed")]
        Failed = 3
    }
}
