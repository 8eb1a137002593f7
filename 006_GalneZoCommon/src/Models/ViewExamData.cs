/*
 * Extends ChartExamData, built from the same Exam, with the exam owner's first and last name and
 * with tooth numbers for image-bearing categories.
 */
using GalneZo.Common.DataAccess;
using System;
using System.Linq;

namespace GalneZo.Common.Models
{
    public class ViewExamData : ChartExamData
    {
        public ViewExamData(long examId)
            : this(new Exam(examId))
        {
        }
        private ViewExamData(Exam exam)
            : base(exam)
        {
            var onlineUser = new OnlineUser(exam.OnlineUserId);
            OnlineUserData = new ViewOnlineUserData
            {
                FirstName = onlineUser.FirstName,
                LastName = onlineUser.LastName
            };
            // IntraoralXray, IntraoralColor and ThreeDeeVolume exams get tooth numbers, and other
            // categories get an empty array. ExamId here is the inherited property, read after the
            // base constructor has run.
            var imageCategories = new[] { ExamCategory.IntraoralXray, ExamCategory.IntraoralColor, ExamCategory.ThreeDeeVolume };
            ToothNumbers = imageCategories.Contains(exam.ExamCategory) ? ExamImage.GetToothNumbersForExamImages(ExamId) : Array.Empty<int>();
            CustomTemplate = exam.Template == DataAccess.Template.Custom ? new CustomTemplateData(exam.CustomTemplateId.Value) : null;
        }
        public ViewOnlineUserData OnlineUserData { get; set; }
    }
}
