/* Offline (VistaDB) only: indexes on the columns the offline pages and the agent's sync look rows up by. */
/* VistaDB: CREATE INDEX IX_Exam_PatientID ON Exam (PatientID); */
/* VistaDB: CREATE INDEX IX_ExamImage_ExamID ON ExamImage (ExamID); */
/* VistaDB: CREATE INDEX IX_ExamImage_PatientID ON ExamImage (PatientID); */
/* VistaDB: CREATE INDEX IX_Audit_PatientID ON Audit (PatientID); */
