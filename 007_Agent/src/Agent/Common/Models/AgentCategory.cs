/*
 * Holds the eight category names as string constants and sorts each into grayscale or colour
 * through IsGrayscale, which sends four categories to true and the other four to false.
 */
namespace Agent.Common.Models
{
    using System;

    public static class AgentCategory
    {
        #region CONSTANTS
        public const string Panoramic = "Panoramic";
        public const string Cephalometric = "Cephalometric";
        public const string DigitalSensor = "DigitalSensor";
        public const string PhosphorPlate = "PhosphorPlate";
        public const string IntraoralCamera = "IntraoralCamera";
        public const string DigitalCamera = "DigitalCamera";
        public const string ThreeDeeModel = "ThreeDeeModel";
        public const string ThreeDeeVolume = "ThreeDeeVolume";
        #endregion
        #region Is Gray Scale
        /// <summary>
        /// Matching is an exact, case-sensitive comparison of the whole string against the
        /// constants above.
        /// </summary>
        public static bool IsGrayscale(string category)
        {
            switch (category)
            {
                case DigitalSensor:
                case Cephalometric:
                case PhosphorPlate:
                case Panoramic:
                    return true;

                case DigitalCamera:
                case ThreeDeeModel:
                case IntraoralCamera:
                case ThreeDeeVolume:
                    return false;

                default:
                    // Any other value throws ArgumentOutOfRangeException, including null or a name
                    // that differs only in case. A new category constant therefore needs a case
                    // added here before it can be classified.
                    throw new ArgumentOutOfRangeException();
            }
        }
        #endregion
    }
}
