/*
 * Drives the WPF panel for one sensor's test run: serial label, status colour, unique module id
 * entry, message log, sensor image and a yes/no prompt. The test code calls its public methods
 * from any thread, and most of them check CheckAccess and re-run themselves on the UI thread, with
 * Dispatcher.Invoke (the caller waits) or BeginInvoke (the caller goes on). A start goes from the
 * button through TriggerStartEvent, the id validation and the clearing of the image, and then
 * raises StartTestEvent. The TestStatus setter enables or disables the start button and reopens id
 * entry. GetUserFeedback blocks its caller on a ManualResetEvent until Yes, No or a timeout.
 * Copying the log builds a RichTextBox whose colours copy the log list's item template triggers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using FpcCCore;
using FpcCCore.Imaging;
using ModuleTestTool.Data;
using SensorApiNet.Structs;
using Sequencer.Enums;
using Sequencer.Models.Interface;
using Shared.Helpers;
using TestsModule.Data;
using TestsModule.Enums;
using Imaging.Interop.Desktop;
using System.Diagnostics.CodeAnalysis;
using Sequencer.Models;
using System.Text.RegularExpressions;

namespace ModuleTestTool.Views
{
    /// <summary>
    ///     Interaction logic for SensorUserControl.xaml
    /// </summary>
    public partial class SensorUserControl
    {
        /// <summary>
        /// Set by the Yes and No buttons and waited on by GetUserFeedback. The buttons can only
        /// fire while the UI thread is free, so a wait made on the UI thread could only end by
        /// timeout.
        /// </summary>
        private readonly ManualResetEvent _decisionCompleted = new ManualResetEvent(false);
        private readonly IRedGreenImageCreator _redGreenImageCreator;
        /// <summary>
        /// Matches any one character that is not a letter, digit, underscore or dot, ignoring case,
        /// so a single match rejects the id; for example "AB-12" matches on '-'.
        /// </summary>
        private readonly Regex _illegalUniqueModulePattern = new Regex("[^a-z0-9_\\.]", RegexOptions.IgnoreCase);
        /// <summary>
        /// Written on the UI thread before _decisionCompleted is set, and read by the waiting
        /// thread only after WaitOne returns true.
        /// </summary>
        private bool _decision;
        private int _failedTests;
        private int _successfulTests;
        private TestStatus _testStatus;
        private WriteableBitmap _writeableBitmap;
        /// <summary>
        /// Lets only one clipboard copy build and copy its rich text at a time.
        /// </summary>
        private object _clipboardLock = new object();
        /// <summary>
        /// Font family given to every run added by AddToRichText; null leaves the run's family
        /// unchanged.
        /// </summary>
        private string _clipboardCurrentFontName;
        /// <summary>
        /// When true, the id textbox is focused and selected each time id entry reopens, not only
        /// before the first test.
        /// </summary>
        private readonly bool _reFocusUniqueModuleIdTextBox;
        private readonly ImageControlViewModel _imageControl;
        private bool _selectAll;
        private string _serialNumber = "";
        /// <summary>
        /// True only when the configuration asks for the id to be typed in; it gates the
        /// validation, the listening and the value of IdUserInput.
        /// </summary>
        private readonly bool _isUmiFromUserInput;
        /// <summary>
        /// Null when the configured pattern could not be built; ValidateUniqueModuleId then refuses
        /// every start.
        /// </summary>
        private readonly Regex _userInputFilter;

        public ImageControlViewModel ImageControl => _imageControl;

        public SensorUserControl(string serialNumber, ModuleTestTool.Data.IdentificationConfiguration identificationConfiguration, bool reFocusUniqueModuleIdTextBox)
        {
            InitializeComponent();

            _imageControl = new ImageControlViewModel();

            Messages = new ObservableCollection<TextMessage>();
            _redGreenImageCreator = new RedGreenImageCreator();

            // The XAML bindings see the message collection, so the log list follows every Add.
            DataContext = Messages;
            // Going through the property paints the status white and sets its tooltip.
            TestStatus = TestStatus.NoPreviousTest;
            SetLabelSerial("Serial: " + serialNumber);
            _serialNumber = serialNumber;
            _reFocusUniqueModuleIdTextBox = reFocusUniqueModuleIdTextBox;
            _isUmiFromUserInput = identificationConfiguration.UniqueModuleIdSetting == UniqueModuleIdSetting.UserInput;

            try
            {
                // A malformed or null pattern makes the Regex constructor throw. The catch lets
                // the control still be built and leaves the error for ValidateUniqueModuleId to
                // report at the next start.
                _userInputFilter = new Regex(identificationConfiguration.UserInputFilter);
            }
            catch (Exception)
            {
                _userInputFilter = null;
            }

            // Only enables or disables the label and textbox. Typing is only picked up once
            // EnableGui(true) calls StartListenForUniqueModuleId.
            if (_isUmiFromUserInput)
            {
                EnableUniqueModuleId();
            }
            else
            {
                DisableUniqueModuleId();
            }
        }

        public ObservableCollection<TextMessage> Messages { get; }

        public TestStatus TestStatus
        {
            get { return _testStatus; }
            // Any thread may assign this, because SetStatusInGui moves the repaint and the button
            // state onto the UI thread.
            set
            {
                _testStatus = value;
                SetStatusInGui(value);
            }
        }

        public string IdUserInput
        {
            // Gives the raw text without checks, or null when the id is not typed by the user.
            get
            {
                // UMI should not be validated here. We always want to get a string, null if unavailable.
                return _isUmiFromUserInput ?
                    TextboxUniqueModuleId.Text :
                    null;
            }
        }

        private void ButtonStart_Click(object sender, RoutedEventArgs e)
        {
            TriggerStartEvent();
        }

        public event EventHandler StartTestEvent;

        /// <summary>
        ///     Trigger the start test event.
        /// </summary>
        public void TriggerStartEvent()
        {
            // A second click while a test runs raises no second StartTestEvent.
            if (TestStatus == TestStatus.Running)
            {
                return;
            }

            // Validation makes the textbox read-only. When it fails, it reopens the textbox
            // itself, and no start event is raised.
            if (_isUmiFromUserInput && !ValidateUniqueModuleId())
            {
                return;
            }

            // Must be done first so that all work is done in a consistent different state.
            PrepareUiControlsForNewTest();

            StartTestEvent?.Invoke(this, new EventArgs());
        }

        private void PrepareUiControlsForNewTest()
        {
            // Clears the image and its calibration and puts the placeholder back in the pixel
            // counter, so the new test shows nothing left over from the last module.
            _imageControl.SetImage(null);
            _imageControl.Configure(0, null);
            UpdatedPixelValue.Text = "XX";
        }

        public event EventHandler CancelEvent;

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            CancelEvent?.Invoke(this, new EventArgs());
        }

        private void Button_No(object sender, RoutedEventArgs e)
        {
            // The value is stored before Set so the waiting thread reads this decision and not an
            // old one.
            _decision = false;
            _decisionCompleted.Set();
        }

        private void Button_Yes(object sender, RoutedEventArgs e)
        {
            _decision = true;
            _decisionCompleted.Set();
        }

        private void SetLabelSerial(string content)
        {
            if (CheckAccess())
            {
                LabelSerial.Content = content;
            }
            else
            {
                // BeginInvoke only queues the update and returns, so the label changes later on
                // the UI thread.
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    SetLabelSerial(content);
                }));
            }
        }

        private void SetStatusInGui(TestStatus status)
        {
            if (CheckAccess())
            {
                // Running disables start, and Failed or Successful enable it again. NoPreviousTest
                // only changes the colour and leaves the button as it is.
                switch (status)
                {
                    case TestStatus.NoPreviousTest:
                        CurrentStatus.Background = Brushes.White;
                        break;
                    case TestStatus.Running:
                        CurrentStatus.Background = Brushes.Yellow;
                        EnableGui(false);
                        break;
                    case TestStatus.Failed:
                        CurrentStatus.Background = Brushes.Red;
                        EnableGui(true);
                        break;
                    case TestStatus.Successful:
                        CurrentStatus.Background = Brushes.Green;
                        EnableGui(true);
                        break;
                }
                // The tooltip text comes from the enum member's description.
                CurrentStatus.ToolTip = EnumHelperStatic.GetEnumDescription(status);
            }
            else
            {
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    SetStatusInGui(status);
                }));
            }
        }

        private void LogListBoxSelectAll(object sender, ExecutedRoutedEventArgs e)
        {
            // Each select-all command flips the state, so the first selects every entry and the
            // next unselects them all; the flag flips even when the sender is not a ListBox.
            if (!_selectAll)
            {
                (sender as ListBox)?.SelectAll();
            }
            else
            {
                (sender as ListBox)?.UnselectAll();
            }

            _selectAll = !_selectAll;
        }

        private void LogListBoxCopyToClipboard(object sender, ExecutedRoutedEventArgs e)
        {
            var lb = (ListBox)sender;
            // Selected entries are taken as TextMessage items; an empty selection yields an empty
            // list, which the copy turns into a notice.
            var tmItems = lb?.SelectedItems.Cast<TextMessage>().ToList();

            CopyTextMessagesToClipboard(tmItems);
        }

        private void CopyTextMessagesToClipboard(IList<TextMessage> items)
        {
            // Any exception while building or copying shows a message box instead of reaching the
            // command handler.
            try
            {
                lock (_clipboardLock)
                {
                    var rtb = new RichTextBox();

                    // Do Header first
                    SetCurrentFontName(FindHeaderFont());

                    // With nothing selected, the clipboard gets one red line with the current time
                    // in the header font.
                    if (items == null || items.Count == 0)
                    {
                        AddToRichText(rtb, $@"No items were selected. ({DateTime.Now.ToLongTimeString()})",
                             Colors.Red, true);
                    }
                    else
                    {
                        // Entries are ordered by creation time, not by the order they were
                        // clicked, so the copy reads in time order.
                        var sortedItems = items.OrderBy(tm => tm.CreationTime);
                        SetCurrentFontName(FindPreferredFixedFontName());
                        var timestampColor = Colors.Brown;
                        foreach (var item in sortedItems)
                        {
                            // Each line is the time to the millisecond, for example 14:03:07.125,
                            // then a tab, then the message in its log styling.
                            AddToRichText(rtb, $@"{item.CreationTime:HH:mm:ss.fff}", timestampColor, false);
                            AddToRichText(rtb, @"	", timestampColor, false);
                            AddToRichText(rtb, item, true);
                        }
                    }
                    CopyRichTextBoxContentsToClipboard(rtb);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($@"Failure to copy to clipboard.{Environment.NewLine}{Environment.NewLine}Reson : {ex.Message}",
                                 @"Failed to copy to clipboard",
                                 MessageBoxButton.OK,
                                 MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns the first installed family of Arial and Verdana, or null, which leaves runs in
        /// the default font.
        /// </summary>
        private string FindHeaderFont()
        {
            var preferredList = new List<string>();
            preferredList.Add("Arial");
            preferredList.Add("Verdana");

            foreach (var fontName in preferredList)
            {
                if (Fonts.SystemTypefaces.Any(font => font.FontFamily.Source.Equals(fontName)))
                {
                    return fontName;
                }
            }
            return null;
        }

        private void SetCurrentFontName(string fontName)
        {
            _clipboardCurrentFontName = fontName;
        }

        /// <summary>
        /// Copy rtn of richted box to clipboard.
        /// </summary>
        /// <param name="rtb">The richtextbox whose content is copied to the clipboard.</param>
        private void CopyRichTextBoxContentsToClipboard(RichTextBox rtb)
        {
            // Select the whole document.
            rtb.Selection.Select(rtb.Document.ContentStart, rtb.Document.ContentEnd);
            // Copy puts the selected document on the clipboard with its rich formatting, so
            // colours and fonts survive pasting into rich text editors.
            rtb.Copy(
                );
        }

        /// <summary>
        /// Get the most prefereable fixed font.
        /// </summary>
        /// <remarks>
        /// If none of the preferrede fonts are available, the first fixed font is returned, or null if there is none.
        /// </remarks>
        /// <returns>The preffered fixed font, another fixed font or null.</returns>
        private string FindPreferredFixedFontName()
        {
            // Create a list of all the fonts that are considered fixed.
            var fontsWithFixedWidthDigits = Fonts.SystemTypefaces
                .GroupBy(x => x.FontFamily.ToString())
                .Select(grp => grp.First())
                .Where(
                    x =>
                        new FormattedText("Hl", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, x, 10, Brushes.Black).Width
                        .Equals(new FormattedText("HH", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, x, 10, Brushes.Black).Width)
                ).ToList();

            // Create a list of acceptable fonts and check if at least one of them is available. The first font
            // is prefered over the second font.
            var preferredList = new List<string>(){"Consolas",
                                                   "Courier New", 
                                                   "Lucida Console"};
            // The list above keeps one typeface per family. A family counts as fixed when "Hl" and
            // "HH" come out equally wide at size 10, since a proportional font draws the narrow
            // 'l' shorter. Consolas is preferred, then Courier New, then Lucida Console.
            foreach (var fontName in preferredList)
            {
                // Return the first acceptable font that is available.
                if (fontsWithFixedWidthDigits.Exists(font => font.FontFamily.Source.Equals(fontName)))
                {
                    return fontName;
                }
            }

            if (fontsWithFixedWidthDigits.Count > 0)
            {
                // With none of the preferred fonts installed, the first fixed family in system
                // enumeration order is used.
                return fontsWithFixedWidthDigits[0].FontFamily.Source;
            }

            return null;
        }

        /// <summary>
        /// Set default font properties based on the setting from clipboard clear
        /// </summary>
        /// <param name="tr"></param>
        private void SetDefaultFontProperties(TextRange tr)
        {
            // Null when no header or fixed font was found, so the run keeps the RichTextBox
            // default family.
            if (_clipboardCurrentFontName != null)
            {
                tr.ApplyPropertyValue(TextElement.FontFamilyProperty, _clipboardCurrentFontName);
            }

            // Each run begins at Normal weight. Bold or other settings from the log template are
            // applied afterwards and override it.
            tr.ApplyPropertyValue(TextElement.FontWeightProperty, @"Normal");
        }

        /// <summary>
        /// Add a string to a rich text block. 
        /// </summary>
        /// <param name="rtb">Rich text block to add the string.</param>
        /// <param name="data">The string to add.</param>
        /// <param name="color">Color of the string that is added.</param>
        /// <param name="addNewline">Flag to indicate if the added string should have a new line attached.</param>
        private void AddToRichText(RichTextBox rtb, string data, Color color, bool addNewline)
        {
            // Shorthand with no extra dependency property; every string run added here goes
            // through it.
            AddToRichText(rtb, data, color, null, null, addNewline);
        }

        /// <summary>
        /// Add a string to a rich text block. 
        /// </summary>
        /// <param name="rtb">Rich text block to add the string.</param>
        /// <param name="data">The string to add.</param>
        /// <param name="color">Color of the string that is added.</param>
        /// <param name="dp">Special dependency property to add to the string.</param>
        /// <param name="dpValue">Value of the special dependency property.</param>
        /// <param name="addNewline">Flag to indicate if the added string should have a new line attached.</param>
        private void AddToRichText(RichTextBox rtb, string data, Color color, System.Windows.DependencyProperty dp, object dpValue, bool addNewline)
        {
            // A range that is empty and sits at the document end. Setting Text inserts the string
            // there, so the formatting calls below touch only the new text.
            var textRng = new TextRange(rtb.Document.ContentEnd, rtb.Document.ContentEnd)
            {
                Text = data
            };

            SetDefaultFontProperties(textRng);

            // Apply a color to the message.
            textRng.ApplyPropertyValue(TextElement.ForegroundProperty, new SolidColorBrush(color));

            // Optional extra property; the shorthand overload always passes null, so this branch
            // is skipped for those runs.
            if (dp != null)
            {
                textRng.ApplyPropertyValue(dp, dpValue);
            }

            if (addNewline)
            {
                // The line break is appended after the formatted run, so the next range starts on
                // a new line.
                rtb.AppendText(Environment.NewLine);
            }
        }

        /// <summary>
        /// Add a text message to a rich text block. 
        /// </summary>
        /// <remarks>
        /// Added font properties from the ListBoxLog.ItemTemplate.Triggers, if any.
        /// </remarks>
        /// <param name="rtb">Rich text block to add the string.</param>
        /// <param name="data">The message to add.</param>
        /// <param name="addNewline">Flag to indicate if the added string should have a new line attached.</param>
        private void AddToRichText(RichTextBox rtb, TextMessage data, bool addNewline)
        {
            // Same insertion as the string overload, but the styling comes from the log template
            // and not from a given colour.
            var textRng = new TextRange(rtb.Document.ContentEnd, rtb.Document.ContentEnd)
            {
                Text = data.Content
            };

            SetDefaultFontProperties(textRng);

            // Apply a color to the message. Look in the listbox item template to find all the the available triggers.
            ApplyPropertiesFromListBox(ListBoxLog, textRng, data.TypeOfMessage);

            if (addNewline)
            {
                rtb.AppendText(Environment.NewLine);
            }
        }

        // Effectively the same code that is in the item template of the ListBoxLog.
        private void ApplyPropertiesFromListBox(ListBox lb, TextRange tr, TypeOfMessage typeOfMessage)
        {
            // Walks the item template triggers of the log list. A trigger whose Value string
            // equals the message type name has each of its setters applied to the range, so pasted
            // text looks as it does in the list. Every trigger must be a DataTrigger, or the cast
            // throws and the copy ends in the error message box.
            foreach (var trigger in lb.ItemTemplate.Triggers)
            {
                var dataTrigger = (DataTrigger)trigger;

                var val = dataTrigger.Value as string;
                // Non-string trigger values never match; the comparison is an exact,
                // case-sensitive match with the enum member's name.
                if ((val != null) && val.Equals(typeOfMessage.ToString()))
                {
                    foreach (Setter setter in dataTrigger.Setters)
                    {
                        tr.ApplyPropertyValue(setter.Property, setter.Value);
                    }
                }
            }
        }

        public void AddToLog(string text, TypeOfMessage typeOfMessage)
        {
            // The bound collection is only changed on the UI thread. Off that thread, BeginInvoke
            // queues the add so the logging caller does not wait.
            if (CheckAccess())
            {
                Messages.Add(new TextMessage(text, typeOfMessage));
                ScrollLogToBottom();
            }
            else
            {
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    AddToLog(text, typeOfMessage);
                }));
            }
        }

        private void ScrollLogToBottom()
        {
            // Relies on the list template: the first visual child is a Border whose first child is
            // the ScrollViewer. Before the template is applied there are no children and the
            // scroll is skipped.
            if (VisualTreeHelper.GetChildrenCount(ListBoxLog) > 0)
            {
                var border = (Border)VisualTreeHelper.GetChild(ListBoxLog, 0);
                var scrollViewer = (ScrollViewer)VisualTreeHelper.GetChild(border, 0);
                scrollViewer.ScrollToBottom();
            }
        }

        public void EnableGui(bool enableGui)
        {
            UpdateStartButton(enableGui);
            // Enabling also reopens typed id entry. Disabling only turns off the button, because
            // ValidateUniqueModuleId already locked the textbox.
            if (enableGui && _isUmiFromUserInput)
            {
                StartListenForUniqueModuleId();
            }
        }

        public void UpdateStartButton(bool enabled)
        {
            if (CheckAccess())
            {
                ButtonStart.IsEnabled = enabled;
            }
            else
            {
                // Invoke blocks the caller until the button is updated, unlike the BeginInvoke
                // used for status and log.
                Dispatcher.Invoke(new Action(() =>
                {
                    UpdateStartButton(enabled);
                }));
            }
        }

        private bool HasUniqueModuleId()
        {
            // Text of only whitespace counts as no id.
            return !String.IsNullOrWhiteSpace(TextboxUniqueModuleId.Text);
        }

        private void UpdateTestStatistics(bool moduleIsOk)
        {
            // The counters are only changed on the UI thread, since every off-thread call is moved
            // there first.
            if (CheckAccess())
            {
                if (moduleIsOk)
                {
                    _successfulTests++;
                    LabelSuccessful.Content = $@"Successful: {
                            _successfulTests
                        }";
                }
                else
                {
                    _failedTests++;
                    LabelFailed.Content = $@"Failed: {
                            _failedTests
                        }";
                }
            }
            else
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    UpdateTestStatistics(moduleIsOk);
                }));
            }
        }

        public void EnableCancel()
        {
            if (CheckAccess())
            {
                ButtonCancel.IsEnabled = true;
            }
            else
            {
                Dispatcher.Invoke(new Action(EnableCancel));
            }
        }

        public unsafe void UpdateImage(FpcImage* image)
        {
            if (CheckAccess())
            {
                // Converts the unmanaged frame into the kept WriteableBitmap, passed by ref so it
                // can be reused or replaced. Invoke keeps the caller waiting until the frame has
                // been read.
                new FpcBitmap(image).ToWriteableBitmap(ref _writeableBitmap);
                SetImage(_writeableBitmap);
            }
            else
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    UpdateImage(image);
                }));
            }
        }

        private void SetImage(ImageSource image)
        {
            _imageControl.SetImage(image);
        }

        public void HandleAfdValuesReceived(int threshold, AnalogFingerCalibration values)
        {
            // Hands the threshold and calibration straight to the image view model, with no move
            // to the UI thread.
            _imageControl.Configure(threshold, values);
        }

        public void DisableCancel()
        {
            if (CheckAccess())
            {
                ButtonCancel.IsEnabled = false;
            }
            else
            {
                Dispatcher.Invoke(new Action(DisableCancel));
            }
        }

        private void DecisionYesNoShow(string userMessage)
        {
            if (CheckAccess())
            {
                // Shows the prompt panel with the text; GetUserFeedback waits for a Yes or No from
                // it.
                DecisionYesNoUi.Visibility = Visibility.Visible;
                MessageToUser.Text = userMessage;
            }
            else
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    DecisionYesNoShow(userMessage);
                }));
            }
        }

        private void DecisionYesNoHide()
        {
            if (CheckAccess())
            {
                DecisionYesNoUi.Visibility = Visibility.Collapsed;
            }
            else
            {
                Dispatcher.Invoke(new Action(DecisionYesNoHide));
            }
        }

        public void CapacitanceStarted()
        {
            if (CheckAccess())
            {
                // Capacitance and sense touch share one panel and value field and differ only in
                // the caption.
                CapacitanceUi.Visibility = Visibility.Visible;
                UpdatedPixel.Text = "Updated Pixels";
            }
            else
            {
                Dispatcher.Invoke(new Action(CapacitanceStarted));
            }
        }

        public void CapacitanceEnded()
        {
            if (CheckAccess())
            {
                CapacitanceUi.Visibility = Visibility.Collapsed;
            }
            else
            {
                // The panel is hidden with BeginInvoke, so the caller does not wait, unlike the
                // matching start call.
                Dispatcher.BeginInvoke((Action)CapacitanceEnded);
            }
        }

        public void CapacitanceUpdatedPixels(int value)
        {
            if (CheckAccess())
            {
                // Replaces the "XX" placeholder set by PrepareUiControlsForNewTest.
                UpdatedPixelValue.Text = value.ToString();
            }
            else
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    CapacitanceUpdatedPixels(value);
                }));
            }
        }

        public void SenseTouchStarted()
        {
            if (CheckAccess())
            {
                CapacitanceUi.Visibility = Visibility.Visible;
                UpdatedPixel.Text = "Sense Touch value (0 - 255)";
            }
            else
            {
                Dispatcher.Invoke(new Action(SenseTouchStarted));
            }
        }

        public void SenseTouchEnded()
        {
            if (CheckAccess())
            {
                CapacitanceUi.Visibility = Visibility.Collapsed;
            }
            else
            {
                Dispatcher.BeginInvoke((Action)SenseTouchEnded);
            }
        }

        public unsafe void CapacitanceImageCaptured(FpcImage* capacitanceImageCaptured)
        {
            if (CheckAccess())
            {
                // Builds a red/green System.Drawing bitmap from the raw buffer using the frame's
                // width and height. Invoke keeps the caller waiting until the buffer has been
                // read.
                var bmp = _redGreenImageCreator.ConvertUnmanagedArrayToRedGreen(capacitanceImageCaptured->buffer, (int)capacitanceImageCaptured->format.width, (int)capacitanceImageCaptured->format.height);
                var image = ToBitmapImage(bmp);
                SetImage(image);
            }
            else
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    CapacitanceImageCaptured(capacitanceImageCaptured);
                }));
            }
        }

        private BitmapImage ToBitmapImage(System.Drawing.Bitmap image)
        {
            // https://stackoverflow.com/questions/14468794/convert-a-system-drawing-bitmap-to-a-system-windows-media-imaging-bitmapimage
            if (image == null)
            {
                throw new ArgumentNullException(nameof(image));
            }

            // Round trip through PNG in memory. OnLoad decodes the whole image during EndInit, so
            // the stream may be disposed when the using block ends.
            using (var memory = new MemoryStream())
            {
                image.Save(memory, ImageFormat.Png);
                memory.Position = 0;

                var bitmapimage = new BitmapImage();
                bitmapimage.BeginInit();
                bitmapimage.StreamSource = memory;
                bitmapimage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapimage.EndInit();

                return bitmapimage;
            }
        }

        internal UserDecision GetUserFeedback(UserFeedback userFeedback)
        {
            // Reset comes first so a click left over from an earlier prompt cannot end this wait
            // at once.
            _decisionCompleted.Reset();
            DecisionYesNoShow(userFeedback.MessageToUser);
            // For example, with a No click after two seconds of a ten-second limit, WaitOne
            // returns true and _decision is false, giving UserSaysNo. With no click the result
            // stays Timeout.
            var decisionReceivedWithinTheTime = _decisionCompleted.WaitOne(userFeedback.MaxWaitTime);
            var userDecision = UserDecision.Timeout;
            if (decisionReceivedWithinTheTime)
            {
                userDecision = _decision ? UserDecision.UserSaysYes : UserDecision.UserSaysNo;

            }
            // The prompt is hidden in every case, including a timeout.
            DecisionYesNoHide();
            return userDecision;
        }

        public void UpdateTestResult(bool moduleIsOk)
        {
            // The status is set first, which re-enables start and id entry, and then the pass or
            // fail counter goes up by one.
            TestStatus = moduleIsOk ? TestStatus.Successful : TestStatus.Failed;
            UpdateTestStatistics(moduleIsOk);
        }

        private void EnableUniqueModuleId()
        {
            if (CheckAccess())
            {
                LabelUniqueModuleId.IsEnabled = true;
                TextboxUniqueModuleId.IsEnabled = true;
            }
            else
            {
                Dispatcher.Invoke(new Action(DisableUniqueModuleId));
            }
        }

        private void DisableUniqueModuleId()
        {
            if (CheckAccess())
            {
                LabelUniqueModuleId.IsEnabled = false;
                TextboxUniqueModuleId.IsEnabled = false;
            }
            else
            {
                Dispatcher.Invoke(new Action(DisableUniqueModuleId));
            }
        }

        private void OnUniqueModuleIdKeyPressed(object sender, KeyEventArgs keyEventArgs)
        {
            // Enter is always swallowed. Focus moves to the next control only when the box holds
            // non-blank text, so an empty Enter keeps the cursor in place.
            if (keyEventArgs.Key == Key.Return)
            {
                keyEventArgs.Handled = true;
                if (HasUniqueModuleId())
                {
                    var textbox = sender as UIElement;
                    textbox?.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                }
            }
        }

        private void OnUniqueModuleIdTextChanged(object sender, TextChangedEventArgs keyEventArgs)
        {
            // Keeps the start button in step with the typed text, but never enables it while a
            // test runs.
            UpdateStartButton(TestStatus != TestStatus.Running && HasUniqueModuleId());
        }

        private void StartListenForUniqueModuleId()
        {
            // Start is enabled only when no test runs and an id has been typed.
            UpdateStartButton(TestStatus != TestStatus.Running && HasUniqueModuleId());

            // IsReadOnly also marks whether the handlers are attached. They are added only when
            // leaving read-only mode, so repeated calls never subscribe twice.
            if (TextboxUniqueModuleId.IsReadOnly)
            {
                TextboxUniqueModuleId.KeyDown += this.OnUniqueModuleIdKeyPressed;
                TextboxUniqueModuleId.TextChanged += this.OnUniqueModuleIdTextChanged;
                TextboxUniqueModuleId.IsReadOnly = false;

                // Focus and selection happen before the first test, or every time when re-focusing
                // is configured, so the next id can be typed over the old one.
                if (TestStatus == TestStatus.NoPreviousTest || _reFocusUniqueModuleIdTextBox)
                {
                    TextboxUniqueModuleId.SelectAll();
                    TextboxUniqueModuleId.Focus();
                }
            }
        }

        private void StopListenForUniqueModuleId()
        {
            // Handlers are removed only when they were attached, which mirrors
            // StartListenForUniqueModuleId.
            if (!TextboxUniqueModuleId.IsReadOnly)
            {
                TextboxUniqueModuleId.KeyDown -= OnUniqueModuleIdKeyPressed;
                TextboxUniqueModuleId.TextChanged -= this.OnUniqueModuleIdTextChanged;

                TextboxUniqueModuleId.IsReadOnly = true;
            }
        }

        private bool ValidateUniqueModuleId()
        {
            // The box is locked before checking so the text cannot change during validation. Each
            // failure reopens it and returns false so the user can correct it. On success it stays
            // read-only until EnableGui(true) after the result.
            StopListenForUniqueModuleId();
            if (!HasUniqueModuleId())
            {
                MessageBox.Show("The unique module id must be at least one character.");
                StartListenForUniqueModuleId();
                return false;
            }

            // For example "mod_01.a" passes this check, while "mod 01" fails on the space.
            if (_illegalUniqueModulePattern.IsMatch(TextboxUniqueModuleId.Text))
            {
                MessageBox.Show("The allowed characters of an Unique Module ID are A-Z, a-z, 0-9, _ and .");
                StartListenForUniqueModuleId();
                return false;
            }

            if (_userInputFilter == null)
            {
                MessageBox.Show("The UserInputFilter defined in TestStationConfiuration.xml is malformed.\r\nSet <UserInputFilter>.*</UserInputFilter> to restore the default behaviour.");
                StartListenForUniqueModuleId();
                return false;
            }

            // IsMatch accepts a match anywhere in the text unless the pattern is anchored, so ".*"
            // accepts any id that passed the checks above.
            if (!_userInputFilter.IsMatch(TextboxUniqueModuleId.Text))
            {
                MessageBox.Show("Illegal characters found.\r\nThe UserInputFilter defined in TestStationConfiuration.xml does not allow this input.");
                StartListenForUniqueModuleId();
                return false;
            }

            return true;
        }
    }
}
