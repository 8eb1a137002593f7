/*
 * Short-backed audit action codes, counted up from AccessPatient = 1 in declaration order, so
 * ExamImagePrinted is 25.
 */
namespace GalneZo.Common.DataAccess
{
    public enum AuditAction : short
    {
        /// <summary>
        /// Inserting a member anywhere but the end renumbers every later member and changes the
        /// number each later name maps to.
        /// </summary>
        AccessPatient = 1,
        ExamAdded,
        ExamModified,
        ExamArchived,
        ExamDeleted,
        ExamImageAdded,
        ExamImageToolsModified,
        ExamImageArchived,
        ExamImageDeleted,
        ExamReassigned,
        ExamImageReassigned,
        PatientAdded,
        PatientModified,
        ExamImageGraded,
        ExamImageGradeModified,
        ExamImageGradeDeleted,
        ExamImageCustomFilterLevelAdded,
        ExamImageCustomFilterLevelModified,
        ExamImageJustificationAdded,
        ExamImageJustificationModified,
        ExamImageJustificationDeleted,
        ExamExported,
        ExamPrinted,
        ExamImageExported,
        ExamImagePrinted,
    }
}
