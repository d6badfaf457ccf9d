/*
 * Checks how an executing test's status follows a TestMethodConclusion, and that MainViewModel's
 * LoadedCommand turns on the UI and sends a ViewLoaded message through Messenger.Default.
 */
using System;
using Dravolix.ModuleTestTool.ViewModel;
using Dravolix.ModuleTestTool.ViewModel.Interface;
using Dravolix.ModuleTestTool.ViewModel.Messages;
using GalaSoft.MvvmLight.Messaging;
using Logger.Log4Net;
using TestsModule.Enums;
using Xunit;

namespace ModuleTestTool.Tests
{
    public class ViewModelTests
    {
        /// <summary>
        /// Both Failure and Error map to Failed.
        /// </summary>
        [Theory]
        [InlineData(TestMethodConclusion.NotRun, ExecutingTestStatus.NotRun)]
        [InlineData(TestMethodConclusion.Success, ExecutingTestStatus.Succeeded)]
        [InlineData(TestMethodConclusion.Failure, ExecutingTestStatus.Failed)]
        [InlineData(TestMethodConclusion.Error, ExecutingTestStatus.Failed)]
        public void ConclusionSetsTheStatus(TestMethodConclusion conclusion, ExecutingTestStatus expected)
        {
            // The test starts as Running, so even the NotRun case must actually change the status.
            var test = new ExecutingTestViewModel("Supply current", "TestSupplyCurrent", ExecutingTestStatus.Running);

            test.UpdateStatusFromConclusion(conclusion);

            Assert.Equal(expected, test.Status);
        }

        [Fact]
        public void UnknownConclusionThrows()
        {
            var test = new ExecutingTestViewModel("Supply current", "TestSupplyCurrent", ExecutingTestStatus.Running);

            // 99 is not a member of TestMethodConclusion, so it reaches the throwing branch.
            Assert.Throws<ArgumentOutOfRangeException>(() => test.UpdateStatusFromConclusion((TestMethodConclusion)99));
        }

        [Fact]
        public void LoadedCommandEnablesTheUiAndSendsViewLoaded()
        {
            // A private object is used as the registration token, so the Unregister call only
            // removes this test's handler from the shared static Messenger.Default.
            var recipient = new object();
            // Nullable, so a message that never arrives shows up as null in the assert.
            MessageType? received = null;
            Messenger.Default.Register<ApplicationMessage>(recipient, message => received = message.MessageType);
            try
            {
                var mainViewModel = new MainViewModel(new Log());
                // The UI starts disabled and is enabled only by the loaded command.
                Assert.False(mainViewModel.IsUiEnabled);

                mainViewModel.LoadedCommand.Execute(null);

                Assert.True(mainViewModel.IsUiEnabled);
                Assert.Equal(MessageType.ViewLoaded, received);
            }
            finally
            {
                Messenger.Default.Unregister(recipient);
            }
        }
    }
}
