-- GalneZo schema for PostgreSQL: the tables, sequences and keys the GalneZo.Common classes use. Dates are UTC (connect with Timezone=UTC).
CREATE TABLE ShardConfiguration (ConfigurationName text PRIMARY KEY, ConfigurationValue text);
CREATE TABLE FeatureFlag (FlagName text PRIMARY KEY, Description text, Enabled boolean, CreationDate timestamp);

CREATE TABLE Organization (OrganizationID integer PRIMARY KEY, Alias text, Name text);
CREATE TABLE OrganizationSetting (OrganizationSettingID bigint PRIMARY KEY, OrganizationID integer, Settings text);
CREATE TABLE Location (LocationID bigint PRIMARY KEY, OrganizationID integer, Alias text, Name text, Timezone text);
CREATE TABLE LocationSetting (LocationSettingID bigint PRIMARY KEY, LocationID bigint, Settings text);
CREATE TABLE OnlineUser (OnlineUserID bigint PRIMARY KEY, OrganizationID integer, Email text, FirstName text, LastName text, Username text);
CREATE TABLE OnlineUserSetting (OnlineUserSettingID bigint PRIMARY KEY, OnlineUserID bigint, Settings text);
CREATE TABLE Provider (ProviderID bigint PRIMARY KEY, OrganizationID integer, FirstName text, MiddleName text, LastName text, Title text, ShortName text, IsHidden boolean);

CREATE TABLE ExternalOrganization (ExternalID text PRIMARY KEY, OrganizationID integer);
CREATE TABLE ExternalLocation (ExternalID text PRIMARY KEY, LocationID bigint);
CREATE TABLE ExternalOnlineUser (ExternalID text PRIMARY KEY, OnlineUserID bigint);
CREATE TABLE ExternalProvider (ExternalID text PRIMARY KEY, ProviderID bigint);
CREATE TABLE ExternalPatient (ExternalID text PRIMARY KEY, PatientID bigint);

CREATE TABLE Patient (PatientID bigint PRIMARY KEY, OrganizationID integer, FirstName text, MiddleName text, LastName text,
  PreferredName text, Title text, NameSuffix text, Gender text, DateOfBirth timestamp);
CREATE TABLE Exam (ExamID bigint PRIMARY KEY, OrganizationID integer, LocationID bigint, OnlineUserID bigint, ProviderID bigint,
  PatientID bigint, ExamCategoryID smallint, TemplateID smallint, CustomTemplateID bigint, Name text, ProcedureCode text,
  ExamDate timestamp, Timezone text, IsDeleted boolean DEFAULT false, IsHidden boolean DEFAULT false);
CREATE TABLE ExamImage (ExamImageID bigint PRIMARY KEY, OrganizationID integer, LocationID bigint, OnlineUserID bigint, PatientID bigint,
  ExamID bigint, ImageCategoryID smallint, AcquisitionDeviceID smallint, RotationID smallint, Image_FormatID smallint,
  Thumbnail_FormatID smallint, FilterID smallint, AcquisitionDate timestamp, Timezone text, ToothNumbers text,
  AcquisitionDeviceAttributes text, ImagePath text, ImageWidth integer, ImageHeight integer, ImageHash text,
  ThumbnailPath text, ThumbnailWidth integer, ThumbnailHeight integer, TemplateIndex integer, IsGrayscale boolean,
  IsFlipped boolean DEFAULT false, IsMirrored boolean DEFAULT false, AdditionalRotation smallint DEFAULT 0, IsInverted boolean DEFAULT false,
  Gamma double precision DEFAULT 1, Contrast integer DEFAULT 0, BlackLevel smallint DEFAULT 0, WhiteLevel smallint DEFAULT 255,
  Annotations text, CalibrationLine text, CalibrationValue double precision, CalibratedPixelSize double precision, Measurements text,
  IsHidden boolean DEFAULT false, IsDeleted boolean DEFAULT false);

CREATE TABLE ExamImageGrade (ExamImageGradeID bigint PRIMARY KEY, OrganizationID integer, LocationID bigint, ExamImageID bigint, GradeID smallint, Comment text);
CREATE TABLE ExamImageJustification (ExamImageJustificationID bigint PRIMARY KEY, OrganizationID integer, LocationID bigint, ExamImageID bigint, Justification text);
CREATE TABLE ExamImageCustomFilterLevel (ExamImageCustomFilterLevelID bigint PRIMARY KEY, OrganizationID integer, LocationID bigint, ExamImageID bigint, FilterLevel integer);
CREATE TABLE ExamImageAIAnalysis (ExamImageID bigint, AIProviderID smallint, AnalysisID text, PRIMARY KEY (ExamImageID, AIProviderID));
CREATE TABLE VolumeWorkup (VolumeWorkupID bigint PRIMARY KEY, OrganizationID integer, LocationID bigint, ExamImageID bigint, Name text, Workup text);

CREATE TABLE CustomTemplate (CustomTemplateID bigint PRIMARY KEY, OrganizationID integer, LocationID bigint, OnlineUserID bigint, ExamCategoryID smallint,
  Name text, ProcedureCode text, ProcedureOptions text, Template text, IsHidden boolean DEFAULT false);
CREATE TABLE CustomTemplateOrder (CustomTemplateOrderID bigint PRIMARY KEY, OrganizationID integer, LocationID bigint, TemplateID smallint,
  CustomTemplateID bigint, Name text, CustomOrder text);
CREATE TABLE FavoriteProcedure (FavoriteProcedureID bigint PRIMARY KEY, OrganizationID integer, LocationID bigint, Name text, ProcedureCode text,
  CustomTemplateID bigint, Code text);

CREATE TABLE Audit (AuditID bigint PRIMARY KEY, OrganizationID integer, LocationID bigint, OnlineUserID bigint, PatientID bigint,
  AuditActionID smallint, AuditDate timestamp, Timezone text, AdditionalInfo text);

CREATE TABLE ConvertedPatient (ConvertedPatientID bigint PRIMARY KEY, OrganizationID integer, PatientID bigint, ExternalID text,
  ExternalSystemID text, ConversionDate timestamp);
CREATE TABLE ConvertedExam (ConvertedExamID bigint PRIMARY KEY, OrganizationID integer, PatientID bigint, ExamID bigint, ExamCategoryID smallint,
  ExamDate timestamp, ExternalID text, ExternalSystemID text, ConversionDate timestamp);
CREATE TABLE ConvertedExamImage (ConvertedExamImageID bigint PRIMARY KEY, OrganizationID integer, PatientID bigint, ExamID bigint, ExamImageID bigint,
  ImageCategoryID smallint, AcquisitionDate timestamp, ExternalID text, ExternalSystemID text, ConversionDate timestamp);

CREATE SEQUENCE seq_Organization; CREATE SEQUENCE seq_OrganizationSetting; CREATE SEQUENCE seq_Location; CREATE SEQUENCE seq_LocationSetting;
CREATE SEQUENCE seq_OnlineUser; CREATE SEQUENCE seq_OnlineUserSetting; CREATE SEQUENCE seq_Provider; CREATE SEQUENCE seq_Patient; CREATE SEQUENCE seq_Exam;
CREATE SEQUENCE seq_ExamImage; CREATE SEQUENCE seq_ExamImageGrade; CREATE SEQUENCE seq_ExamImageJustification; CREATE SEQUENCE seq_ExamImageCustomFilterLevel;
CREATE SEQUENCE seq_VolumeWorkup; CREATE SEQUENCE seq_CustomTemplate; CREATE SEQUENCE seq_CustomTemplateOrder; CREATE SEQUENCE seq_FavoriteProcedure;
CREATE SEQUENCE seq_Audit; CREATE SEQUENCE seq_ConvertedPatient; CREATE SEQUENCE seq_ConvertedExam; CREATE SEQUENCE seq_ConvertedExamImage;

INSERT INTO ShardConfiguration (ConfigurationName, ConfigurationValue) VALUES ('DatabaseRevision', '37');
