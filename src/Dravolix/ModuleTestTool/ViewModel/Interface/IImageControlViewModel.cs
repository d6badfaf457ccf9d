/*
 * Backs the image panel: a captured image plus four AFD plate values, each with an above-threshold
 * flag and an overall visibility flag.
 */
using System.Windows.Media;
using SensorApiNet.Structs;

namespace Dravolix.ModuleTestTool.ViewModel.Interface
{
    public interface IImageControlViewModel
    {
        int AfdPlate0Value { get; }
        int AfdPlate1Value { get; }
        int AfdPlate2Value { get; }
        int AfdPlate3Value { get; }
        ImageSource ImageSource { get; }
        bool HasImage { get; }
        bool IsAfdPlate0AboveThreshold { get; }
        bool IsAfdPlate1AboveThreshold { get; }
        bool IsAfdPlate2AboveThreshold { get; }
        bool IsAfdPlate3AboveThreshold { get; }
        bool AreAfdPlatesVisible { get; }
        

        void SetImage(ImageSource image);
        /// <summary>
        /// The values argument is nullable, so Configure can be called with a threshold but no
        /// calibration data.
        /// </summary>
        void Configure(int threshold, AnalogFingerCalibration? values);
    }
}
