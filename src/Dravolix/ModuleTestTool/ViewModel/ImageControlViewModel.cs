/*
 * Exposes an image and four AFD plate readings for binding. It also exposes a per-plate flag for
 * whether each reading reaches a threshold, and a flag for whether any plate has a reading at all.
 * SetImage routes the image update through the dispatcher. Configure stores a threshold and plate
 * values, or resets them, and then recomputes the visibility and threshold flags from the stored
 * values.
 */
using System.Windows.Media;
using Dravolix.ModuleTestTool.Threading.Interface;
using Dravolix.ModuleTestTool.ViewModel.Interface;
using GalaSoft.MvvmLight;
using SensorApiNet.Structs;

namespace Dravolix.ModuleTestTool.ViewModel
{
#pragma warning disable 1591 // Missing documentation comment

    public class ImageControlViewModel : ViewModelBase, IImageControlViewModel
    {
        private readonly IDispatcher _dispatcher;
        /// <summary>
        /// Last plate readings given to Configure; zero after a reset.
        /// </summary>
        private int _afdPlate0Value;
        private int _afdPlate1Value;
        private int _afdPlate2Value;
        private int _afdPlate3Value;
        /// <summary>
        /// Stored only together with calibration values; otherwise reset to zero, which turns every
        /// above-threshold flag off.
        /// </summary>
        private int _threshold;
        private ImageSource _image;
        private bool _areAfdPlatesVisible;
        private bool _hasImage;
        private bool _isAfdPlate0AboveThreshold;
        private bool _isAfdPlate1AboveThreshold;
        private bool _isAfdPlate2AboveThreshold;
        private bool _isAfdPlate3AboveThreshold;

        public ImageControlViewModel(IDispatcher dispatcher)
        {
            if (dispatcher == null)
            {
                throw new System.ArgumentNullException(nameof(dispatcher));
            }

            _dispatcher = dispatcher;
        }

        public ImageSource ImageSource
        {
            get => _image;
            private set => Set(ref _image, value);
        }

        public bool HasImage
        {
            get => _hasImage;
            private set => Set(ref _hasImage, value);
        }

        public int AfdPlate0Value
        {
            get => _afdPlate0Value;
            private set => Set(ref _afdPlate0Value, value);
        }

        public int AfdPlate1Value
        {
            get => _afdPlate1Value;
            private set => Set(ref _afdPlate1Value, value);
        }

        public int AfdPlate2Value
        {
            get => _afdPlate2Value;
            private set => Set(ref _afdPlate2Value, value);
        }

        public int AfdPlate3Value
        {
            get => _afdPlate3Value;
            private set => Set(ref _afdPlate3Value, value);
        }

        public bool IsAfdPlate0AboveThreshold
        {
            get => _isAfdPlate0AboveThreshold;
            private set => Set(ref _isAfdPlate0AboveThreshold, value);
        }

        public bool IsAfdPlate1AboveThreshold
        {
            get => _isAfdPlate1AboveThreshold;
            private set => Set(ref _isAfdPlate1AboveThreshold, value);
        }

        public bool IsAfdPlate2AboveThreshold
        {
            get => _isAfdPlate2AboveThreshold;
            private set => Set(ref _isAfdPlate2AboveThreshold, value);
        }

        public bool IsAfdPlate3AboveThreshold
        {
            get => _isAfdPlate3AboveThreshold;
            private set => Set(ref _isAfdPlate3AboveThreshold, value);
        }

        public bool AreAfdPlatesVisible
        {
            get => _areAfdPlatesVisible;
            private set => Set(ref _areAfdPlatesVisible, value);
        }

        public void SetImage(ImageSource image)
        {
            // The assignment runs through the dispatcher's CheckRunAsync rather than directly.
            // HasImage is derived from the stored source, so passing null clears the image and
            // sets HasImage to false.
            _dispatcher.CheckRunAsync(() =>
            {
                ImageSource = image;
                HasImage = ImageSource != null;
            });
        }

        public void Configure(int threshold, AnalogFingerCalibration? values)
        {
            // Without calibration values the threshold argument is ignored and everything resets
            // to zero.
            if (values.HasValue)
            {
                // The threshold is stored only alongside plate values, so it never outlives them.
                _threshold = threshold;
                AfdPlate0Value = values.Value.Plate0;
                AfdPlate1Value = values.Value.Plate1;
                AfdPlate2Value = values.Value.Plate2;
                AfdPlate3Value = values.Value.Plate3;
            }
            else
            {
                ResetAfd();
            }

            // Both updates read the values just assigned, so they must run after the branch above.
            UpdateAreAfdPlatesVisible();
            UpdateAfdPlatesThresholds();
        }

        private void UpdateAfdPlatesThresholds()
        {
            // A plate counts as above threshold only when the threshold is positive. For example,
            // threshold 50 and value 50 gives true, while threshold 0 gives false for every plate
            // even though 0 >= 0.
            IsAfdPlate0AboveThreshold = (AfdPlate0Value >= _threshold) && (_threshold > 0);
            IsAfdPlate1AboveThreshold = (AfdPlate1Value >= _threshold) && (_threshold > 0);
            IsAfdPlate2AboveThreshold = (AfdPlate2Value >= _threshold) && (_threshold > 0);
            IsAfdPlate3AboveThreshold = (AfdPlate3Value >= _threshold) && (_threshold > 0);
        }

        private void UpdateAreAfdPlatesVisible()
        {
            // Plates are shown if any reading is positive; when all readings are zero or negative,
            // they are hidden.
            AreAfdPlatesVisible = AfdPlate0Value > 0 || AfdPlate1Value > 0 || AfdPlate2Value > 0 || AfdPlate3Value > 0;
        }

        private void ResetAfd()
        {
            // Zeroing the threshold and all values makes the following updates turn visibility and
            // all threshold flags off.
            _threshold = 0;
            AfdPlate0Value = 0;
            AfdPlate1Value = 0;
            AfdPlate2Value = 0;
            AfdPlate3Value = 0;
        }
    }
}
