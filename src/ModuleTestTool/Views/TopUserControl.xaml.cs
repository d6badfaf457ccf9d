/*
 * A WPF header control that shows the product and sequence under test and turns its two button
 * clicks into events for a host to handle. The methods that change button state can be called from
 * any thread: off the UI thread, they queue themselves back onto the control's dispatcher.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ModuleTestTool.Views
{
    /// <summary>
    /// Interaction logic for TopUserControl.xaml
    /// </summary>
    public partial class TopUserControl : UserControl
    {
        #region Events
        /// <summary>
        /// Raised with this control as sender and empty EventArgs.
        /// </summary>
        public event EventHandler StartAllTestsEvent;
        public event EventHandler SetupStationEvent;
        #endregion

        public TopUserControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Write-only; it just sets the label's content.
        /// </summary>
        public string ProductUnderTest
        {
            set
            {
                LabelProductUnderTest.Content = value;
            }
        }

        public string SelectedSequenceUnderTest
        {
            set
            {
                LabelSelectedSequenceUnderTest.Content = value;
            }
        }

        private void ButtonRunAllTests_Click(object sender, RoutedEventArgs e)
        {
            // With no subscribers the event is null, so this check prevents a
            // NullReferenceException.
            if (StartAllTestsEvent != null)
            {
                StartAllTestsEvent(this, new EventArgs());
            }
        }

        private void Setup_Station_Click(object sender, RoutedEventArgs e)
        {
            if (SetupStationEvent != null)
            {
                SetupStationEvent(this, new EventArgs());
            }
        }

        /// <summary>
        /// Enables or Disables the GUI
        /// </summary>
        /// <param name="enableGui">True /False: to enable/disable GUI</param>
        public void EnableGui (bool enableGui)
        {
            if (CheckAccess())
            {
                if (enableGui == true)
                {
                    ButtonRunAllTests.IsEnabled = true;
                    ButtonSetupStation.IsEnabled = true;
                }
                else
                {
                    ButtonRunAllTests.IsEnabled = false;
                    ButtonSetupStation.IsEnabled = false;
                }
            }
            else
            {
                // BeginInvoke returns at once, so the buttons change after this call returns, once
                // the UI thread runs the queued call.
                Dispatcher.BeginInvoke(new Action(() => { EnableGui(enableGui); }));
            }
        }

        public void DisableRunAllTest()
        {
            if (CheckAccess())
            {
                // Only Run All is disabled; the setup button keeps its state.
                ButtonRunAllTests.IsEnabled = false;
            }
            else
            {
                Dispatcher.BeginInvoke(new Action(DisableRunAllTest));
            }
        }
    }
}
