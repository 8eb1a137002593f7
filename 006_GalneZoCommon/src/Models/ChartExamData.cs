using GalneZo.Common.DataAccess;

namespace GalneZo.Common.Models
{
    /// <summary>
    /// Exam shape for the chart, with room for the image count and tooth numbers.
    /// </summary>
    public class ChartExamData : ExamData
    {
        public ChartExamData(Exam exam)
            : base(exam)
        {
        }

        public int ExamImageCount { get; set; }
        public int[] ToothNumbers { get; set; }
        public bool ContainsImagesWithoutTeeth { get; set; }
    }
}
