/*
 * Copies an ExamImageGrade, built from its id, into the grade's own id, the image id, the comment
 * and the grade as ToString text. The empty constructor leaves every property at its default.
 */
using GalneZo.Common.DataAccess;

namespace GalneZo.Common.Models
{
    public class ExamImageGradeData
    {
        public ExamImageGradeData()
        {
        }
        public ExamImageGradeData(long examImageGradeId)
        {
            var examImageGrade = new ExamImageGrade(examImageGradeId);
            ExamImageGradeId = examImageGrade.ExamImageGradeId;
            ExamImageId = examImageGrade.ExamImageId;
            Grade = examImageGrade.Grade.ToString();
            Comment = examImageGrade.Comment;
        }

        public long ExamImageGradeId { get; set; }
        public long ExamImageId { get; set; }
        public string Grade { get; set; }
        public string Comment { get; set; }
    }
}
