/*
 * Short-backed image source categories numbered from 1, so ThreeDeeVolume equals 8.
 */
namespace GalneZo.Common.DataAccess
{
    public enum ImageCategory : short
    {
        DigitalSensor = 1,
        IntraoralCamera,
        Panoramic,
        Cephalometric,
        DigitalCamera,
        ThreeDeeModel,
        PhosphorPlate,
        ThreeDeeVolume
    }
}
