using GalneZo.Common.DataAccess;

namespace GalneZo.Common.Models
{
    /// <summary>
    /// Exam shape for the chart, with the image count and the tooth numbers of its images.
    /// </summary>
    public class ChartExamData : ExamData
    {
        public ChartExamData(Exam exam)
            : base(exam)
        {
            ExamImageCount = ExamImage.GetNonHiddenNonDeletedExamImageCountForExam(exam.ExamId);
            ToothNumbers = ExamImage.GetToothNumbersForExamImages(exam.ExamId);
            ContainsImagesWithoutTeeth = ExamImage.GetExamImageWithoutTeethCountForExam(exam.ExamId) > 0;
        }

        public int ExamImageCount { get; set; }
        public int[] ToothNumbers { get; set; }
        public bool ContainsImagesWithoutTeeth { get; set; }
    }
}
