/*
 * Holds the id and integer filter level copied from an ExamImageCustomFilterLevel built from the
 * given id. The parameterless constructor leaves both at zero for callers to fill.
 */
using GalneZo.Common.DataAccess;

namespace GalneZo.Common.Models
{
    public class ExamImageCustomFilterLevelData
    {
        public ExamImageCustomFilterLevelData()
        {
        }
        public ExamImageCustomFilterLevelData(long examImageCustomFilterLevelId)
        {
            var examImageCustomFilterLevel = new ExamImageCustomFilterLevel(examImageCustomFilterLevelId);
            ExamImageCustomFilterLevelId = examImageCustomFilterLevel.ExamImageCustomFilterLevelId;
            FilterLevel = examImageCustomFilterLevel.FilterLevel;
        }

        public long ExamImageCustomFilterLevelId { get; set; }
        public int FilterLevel { get; set; }
    }
}
