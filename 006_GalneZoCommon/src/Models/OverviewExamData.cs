/*
 * Extends ChartExamData, built from the same Exam, with image-based summary values. It also adds
 * the paging flags HasOlderExams and HasNewerExams, which this constructor leaves false.
 */
using GalneZo.Common.DataAccess;
using System;

namespace GalneZo.Common.Models
{
    public class OverviewExamData : ChartExamData
    {
        public OverviewExamData(long examId)
            : this(new Exam(examId))
        {
        }
        private OverviewExamData(Exam exam)
            : base(exam)
        {
            ExamImageCount = ExamImage.GetNonHiddenNonDeletedExamImageCountForExam(exam.ExamId);
            // Tooth numbers are gathered only for IntraoralXray and IntraoralColor exams. Other
            // categories get an empty array, not null.
            ToothNumbers = exam.ExamCategory == ExamCategory.IntraoralXray || exam.ExamCategory == ExamCategory.IntraoralColor
                ? ExamImage.GetToothNumbersForExamImages(exam.ExamId)
                : Array.Empty<int>();
            // True only for IntraoralColor exams. The && skips the count query for every other
            // category.
            ContainsImagesWithoutTeeth = exam.ExamCategory == ExamCategory.IntraoralColor &&
                                         ExamImage.GetExamImageWithoutTeethCountForExam(exam.ExamId) > 0;
            CustomTemplate = exam.Template == DataAccess.Template.Custom
                ? new CustomTemplateData(exam.CustomTemplateId.Value)
                : null;
        }

        public bool HasOlderExams { get; set; }
        public bool HasNewerExams { get; set; }
    }
}
