/*
 * Carries an id and justification text copied from an ExamImageJustification built from the given
 * id, or default values when the parameterless constructor is used.
 */
using GalneZo.Common.DataAccess;

namespace GalneZo.Common.Models
{
    public class ExamImageJustificationData
    {
        public ExamImageJustificationData()
        {
        }
        public ExamImageJustificationData(long examImageJustificationID)
        {
            var examImageJustification = new ExamImageJustification(examImageJustificationID);
            ExamImageJustificationId = examImageJustification.ExamImageJustificationId;
            Justification = examImageJustification.Justification;
        }

        public long ExamImageJustificationId { get; set; }
        public string Justification { get; set; }
    }
}
