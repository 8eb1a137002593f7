/*
 * Binds a JSON object whose keys Param0 to Param4 carry an image id, calibration line, calibration
 * value, calibrated pixel size and patient id.
 */
using System.Text.Json.Serialization;

namespace GalneZo.AspNet.MethodParams
{
    public class SetImageCalibrationParams
    {
        [JsonPropertyName("Param0")]
        public long ImageId { get; set; }
        [JsonPropertyName("Param1")]
        public string CalibrationLine { get; set; }
        [JsonPropertyName("Param2")]
        public double CalibrationValue { get; set; }
        [JsonPropertyName("Param3")]
        public double CalibratedPixelSize { get; set; }
        [JsonPropertyName("Param4")]
        public long PatientId { get; set; }
    }
}
