/*
 * Short-backed template codes assigned implicitly from None = 1 in declaration order.
 */
namespace GalneZo.Common.DataAccess
{
    public enum Template : short
    {
        None = 1,
        FmxEighteen,
        FmxTwentyOne,
        BitewingTwo,
        BitewingFour,
        BitewingTwoPeriapicalTwo,
        BitewingFourPeriapicalTwo,
        BitewingFourPeriapicalFour,
        BitewingSeven,
        BitewingTwoOcclusalTwo,
        BitewingFourPeriapicalSix,
        BitewingSevenPeriapicalThreeMaxillary,
        BitewingSevenPeriapicalThreeMandibular,
        BitewingFourPeriapicalThreeMaxillary,
        BitewingFourPeriapicalThreeMandibular,
        PeriapicalThreeMaxillary,
        PeriapicalThreeMandibular,
        BitewingFourPeriapicalFourAlternate,
        /// <summary>
        /// Custom sits mid-list at 19, and the members after it run from 20 to 23, so reordering
        /// would shift their numbers.
        /// </summary>
        Custom,
        BitewingTwoCenter,
        BitewingTwoLeft,
        BitewingTwoRight,
        UpperLowerBite
    }
}
