/*
 * Holds the display name, test name and observable status of one executing test, and maps a test
 * method conclusion onto that status. Status changes go through MVVM Light's Set, so bound views
 * are notified only when the value actually changes.
 */
using System;
using Dravolix.ModuleTestTool.ViewModel.Interface;
using GalaSoft.MvvmLight;
using TestsModule.Enums;

namespace Dravolix.ModuleTestTool.ViewModel
{
    public class ExecutingTestViewModel : ViewModelBase, IExecutingTestViewModel
    {
        private ExecutingTestStatus _status;

        public ExecutingTestViewModel(string name, string className, ExecutingTestStatus initialStatus)
        {
            Name = name;
            TestName = className;
            Status = initialStatus;
        }

        public string Name { get; }

        public string TestName { get; }

        public ExecutingTestStatus Status
        {
            get => _status;
            set => Set(ref _status, value);
        }

        public void UpdateStatusFromConclusion(TestMethodConclusion testResult)
        {
            switch (testResult)
            {
                case TestMethodConclusion.NotRun:
                    Status = ExecutingTestStatus.NotRun;
                    break;
                case TestMethodConclusion.Success:
                    Status = ExecutingTestStatus.Succeeded;
                    break;
                case TestMethodConclusion.Failure:
                // Error and Failure both become Failed, so the status cannot tell them apart.
                case TestMethodConclusion.Error:
                    Status = ExecutingTestStatus.Failed;
                    break;
                default:
                    // Any conclusion value not listed above throws instead of leaving the status
                    // as it was.
                    throw new ArgumentOutOfRangeException(nameof(testResult), testResult, null);
            }
        }
    }
}
