/*
 * View model for a displayed image and four AFD plate readings compared against a threshold,
 * exposed as strings and flags for data binding. SetImage and Configure change the state and then
 * raise PropertyChanged for the derived properties. Those properties have no setters and are
 * computed on each read.
 */
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Media;
using SensorApiNet.Structs;

namespace ModuleTestTool.Views
{
    public class ImageControlViewModel : INotifyPropertyChanged
    {
        private int _afdPlate0Value;
        private int _afdPlate1Value;
        private int _afdPlate2Value;
        private int _afdPlate3Value;
        private int _threshold;

        public Image Image { get; } = new Image();
        public bool HasImage => Image?.Source != null;
        public string AfdPlate0Value => _afdPlate0Value.ToString();
        public string AfdPlate1Value => _afdPlate1Value.ToString();
        public string AfdPlate2Value => _afdPlate2Value.ToString();
        public string AfdPlate3Value => _afdPlate3Value.ToString();
        /// <summary>
        /// A plate counts as above the threshold only while the threshold is positive. Example:
        /// threshold 50 and plate value 50 give true, and after ResetAfd every flag is false.
        /// </summary>
        public bool IsAfdPlate0AboveThreshold => _afdPlate0Value >= _threshold && _threshold > 0;
        public bool IsAfdPlate1AboveThreshold => _afdPlate1Value >= _threshold && _threshold > 0;
        public bool IsAfdPlate2AboveThreshold => _afdPlate2Value >= _threshold && _threshold > 0;
        public bool IsAfdPlate3AboveThreshold => _afdPlate3Value >= _threshold && _threshold > 0;
        /// <summary>
        /// Depends only on the plate values, not on the threshold.
        /// </summary>
        public bool AreAfdPlatesVisible => _afdPlate0Value > 0 || _afdPlate1Value > 0 || _afdPlate2Value > 0 || _afdPlate3Value > 0;

        public event PropertyChangedEventHandler PropertyChanged;

        public void SetImage(ImageSource image)
        {
            Image.Source = image;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("HasImage"));
        }

        /// <summary>
        /// Null values reset all plates and the threshold to zero, and the given threshold is then
        /// ignored.
        /// </summary>
        public void Configure(int threshold, AnalogFingerCalibration? values)
        {
            if (values.HasValue)
            {
                _threshold = threshold;

                _afdPlate0Value = values.Value.Plate0;
                _afdPlate1Value = values.Value.Plate1;
                _afdPlate2Value = values.Value.Plate2;
                _afdPlate3Value = values.Value.Plate3;
            }
            else
            {
                ResetAfd();
            }

            NotifyListeners();
        }

        private void ResetAfd()
        {
            _threshold = 0;
            _afdPlate0Value = 0;
            _afdPlate1Value = 0;
            _afdPlate2Value = 0;
            _afdPlate3Value = 0;
        }

        /// <summary>
        /// The event names must match the property names exactly. HasImage is raised only by
        /// SetImage.
        /// </summary>
        private void NotifyListeners()
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("IsAfdPlate0AboveThreshold"));
                PropertyChanged(this, new PropertyChangedEventArgs("IsAfdPlate1AboveThreshold"));
                PropertyChanged(this, new PropertyChangedEventArgs("IsAfdPlate2AboveThreshold"));
                PropertyChanged(this, new PropertyChangedEventArgs("IsAfdPlate3AboveThreshold"));
                PropertyChanged(this, new PropertyChangedEventArgs("AfdPlate0Value"));
                PropertyChanged(this, new PropertyChangedEventArgs("AfdPlate1Value"));
                PropertyChanged(this, new PropertyChangedEventArgs("AfdPlate2Value"));
                PropertyChanged(this, new PropertyChangedEventArgs("AfdPlate3Value"));
                PropertyChanged(this, new PropertyChangedEventArgs("AreAfdPlatesVisible"));
            }
        }
    }
}
