/*
 * Short-backed exam categories numbered from 1, so ThreeDeeVolume is 7.
 */
namespace GalneZo.Common.DataAccess
{
    public enum ExamCategory : short
    {
        Mixed = 1,
        IntraoralXray,
        IntraoralColor,
        ExtraoralXray,
        ExtraoralColor,
        ThreeDeeModel,
        ThreeDeeVolume
    }
}
