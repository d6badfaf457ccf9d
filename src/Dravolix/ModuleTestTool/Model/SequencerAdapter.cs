/*
 * Wraps a concrete Sequencer and re-raises its events as the ISequencer events, so consumers
 * subscribe to the adapter instead of the sequencer. The constructor subscribes to all nine
 * sequencer events at once, and Dispose removes the same nine subscriptions. Every forwarder
 * passes its arguments through unchanged. When nobody listens, the forwarders drop notifications,
 * but the user feedback request returns Abort.
 */
using System;
using Sequencer.Models.Interface;
using DravolixCCore;
using SensorApiNet.Structs;
using TestsModule.Data;
using TestsModule.Enums;
using Sequencer.Enums;

namespace Dravolix.ModuleTestTool.Model
{
    public class SequencerAdapter 
        : ISequencer
        , IDisposable
    {
        /// <summary>
        /// Held for the adapter's lifetime; Dispose detaches from it but does not dispose it.
        /// </summary>
        private readonly Sequencer.Models.Sequencer _sequencer;

        /// <summary>
        /// Throws on null, then subscribes at once, so events raised after construction are
        /// forwarded even before Start is called.
        /// </summary>
        public SequencerAdapter(Sequencer.Models.Sequencer sequencer)
        {
            if (sequencer == null)
                throw new ArgumentNullException("sequencer");

            _sequencer = sequencer;

            ConnectEventHandlers();
        }
        
        public event TextMessageEventHandler TextMessage;
        public event TestIntegerUpdatedEventHandler CapacitancePaintedImageUpdatedPixels;
        public event TestUserFeedback TestUserFeedbackEvent;
        public event AllImageCapturedEventHandler ImageCaptured;
        public event AllAfdValuesReceivedEventHandler AfdValuesReceived;
        public event TestStartEventHandler TestStarted;
        public event TestEndEventHandler TestEnded;
        public event FixtureControlWaitEventHandler FixtureControlWait;
        public event UserActionEventHandler UserAction;
        
        /// <summary>
        /// Delegates directly; the result is whatever the sequencer's Start returns.
        /// </summary>
        public bool Start()
        {
            return _sequencer.Start();
        }

        /// <summary>
        /// Only unsubscribes. After this, events from the sequencer no longer reach the adapter's
        /// subscribers, and the sequencer itself stays usable.
        /// </summary>
        public void Dispose()
        {
            DisconnectEventHandlers();
        }

        /// <summary>
        /// Marked unsafe because one handler, OnImageCaptured, takes a DravolixImage pointer.
        /// </summary>
        private unsafe void ConnectEventHandlers()
        {
            _sequencer.TextMessage += OnTextMessage;
            _sequencer.CapacitancePaintedImageUpdatedPixels += OnCapacitancePaintedImageUpdatedPixels;
            _sequencer.TestUserFeedbackEvent += OnTestUserFeedbackEvent;
            _sequencer.ImageCaptured += OnImageCaptured;
            _sequencer.AfdValuesReceived += OnAfdValuesReceived;
            _sequencer.TestStarted += OnTestStarted;
            _sequencer.TestEnded += OnTestEnded;
            _sequencer.FixtureControlWait += OnFixtureControlWait;
            _sequencer.UserAction += OnUserAction;
        }

        /// <summary>
        /// Must list exactly the handlers added in ConnectEventHandlers; a handler missing here
        /// would keep the sequencer referencing this adapter after Dispose.
        /// </summary>
        private unsafe void DisconnectEventHandlers()
        {
            _sequencer.TextMessage -= OnTextMessage;
            _sequencer.CapacitancePaintedImageUpdatedPixels -= OnCapacitancePaintedImageUpdatedPixels;
            _sequencer.TestUserFeedbackEvent -= OnTestUserFeedbackEvent;
            _sequencer.ImageCaptured -= OnImageCaptured;
            _sequencer.AfdValuesReceived -= OnAfdValuesReceived;
            _sequencer.TestStarted -= OnTestStarted;
            _sequencer.TestEnded -= OnTestEnded;
            _sequencer.FixtureControlWait -= OnFixtureControlWait;
            _sequencer.UserAction -= OnUserAction;
        }
        
        /// <summary>
        /// The null-conditional invoke means the message is silently dropped when no one has
        /// subscribed.
        /// </summary>
        private void OnUserAction(string text, string serialnumber, TypeOfMessage typeofmessage)
        {
            UserAction?.Invoke(text, serialnumber, typeofmessage);
        }

        private void OnFixtureControlWait(string serialnumber, FixtureControlWaitEvent fixturecontrolwaitevent)
        {
            FixtureControlWait?.Invoke(serialnumber, fixturecontrolwaitevent);
        }

        private void OnTestEnded(string serialnumber, string testname, TestMethodConclusion testresult)
        {
            TestEnded?.Invoke(serialnumber, testname, testresult);
        }

        private void OnTestStarted(string serialnumber, string testname)
        {
            TestStarted?.Invoke(serialnumber, testname);
        }

        private void OnAfdValuesReceived(string serialnumber, int threshold, AnalogFingerCalibration values)
        {
            AfdValuesReceived?.Invoke(serialnumber, threshold, values);
        }

        /// <summary>
        /// Forwards the same native image pointer; no managed copy of the image is made here.
        /// </summary>
        private unsafe void OnImageCaptured(string serialnumber, DravolixImage* fpcimage, TestImageType testimagetype)
        {
            ImageCaptured?.Invoke(serialnumber, fpcimage, testimagetype);
        }

        private void OnCapacitancePaintedImageUpdatedPixels(int value, string serialnumber)
        {
            CapacitancePaintedImageUpdatedPixels?.Invoke(value, serialnumber);
        }

        private void OnTextMessage(string text, string serialnumber, TypeOfMessage typeofmessage)
        {
            TextMessage?.Invoke(text, serialnumber, typeofmessage);
        }

        /// <summary>
        /// Unlike the other forwarders, this one returns a value. Without any subscriber it answers
        /// Abort, so a test waiting for user feedback stops instead of proceeding. With several
        /// subscribers, C# delegate invocation returns the last handler's decision.
        /// </summary>
        private UserDecision OnTestUserFeedbackEvent(string serialnumber, UserFeedback userfeedback)
        {
            if (TestUserFeedbackEvent == null)
                return UserDecision.Abort;

            return TestUserFeedbackEvent(serialnumber, userfeedback);
        }
    }
}
