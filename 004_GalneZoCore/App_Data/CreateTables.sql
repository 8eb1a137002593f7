/* GalneZo tables for the offline (VistaDB) database: the same tables and columns as 006_GalneZoCommon/Sql/PostgreSQL.sql. */
CREATE TABLE ShardConfiguration (ConfigurationName NVARCHAR(128) PRIMARY KEY, ConfigurationValue NVARCHAR(256));
CREATE TABLE FeatureFlag (FlagName NVARCHAR(128) PRIMARY KEY, Description NVARCHAR(1024), Enabled BIT, CreationDate DATETIME);

CREATE TABLE Organization (OrganizationID INT PRIMARY KEY, Alias NVARCHAR(256), Name NVARCHAR(256));
CREATE TABLE OrganizationSetting (OrganizationSettingID BIGINT PRIMARY KEY, OrganizationID INT, Settings NTEXT);
CREATE TABLE Location (LocationID BIGINT PRIMARY KEY, OrganizationID INT, Alias NVARCHAR(256), Name NVARCHAR(256), Timezone NVARCHAR(128));
CREATE TABLE LocationSetting (LocationSettingID BIGINT PRIMARY KEY, LocationID BIGINT, Settings NTEXT);
CREATE TABLE OnlineUser (OnlineUserID BIGINT PRIMARY KEY, OrganizationID INT, Email NVARCHAR(256), FirstName NVARCHAR(256), LastName NVARCHAR(256), Username NVARCHAR(256));
CREATE TABLE OnlineUserSetting (OnlineUserSettingID BIGINT PRIMARY KEY, OnlineUserID BIGINT, Settings NTEXT);
CREATE TABLE Provider (ProviderID BIGINT PRIMARY KEY, OrganizationID INT, FirstName NVARCHAR(256), MiddleName NVARCHAR(256), LastName NVARCHAR(256), Title NVARCHAR(64), ShortName NVARCHAR(64), IsHidden BIT);

CREATE TABLE ExternalOrganization (ExternalID NVARCHAR(256) PRIMARY KEY, OrganizationID INT);
CREATE TABLE ExternalLocation (ExternalID NVARCHAR(256) PRIMARY KEY, LocationID BIGINT);
CREATE TABLE ExternalOnlineUser (ExternalID NVARCHAR(256) PRIMARY KEY, OnlineUserID BIGINT);
CREATE TABLE ExternalProvider (ExternalID NVARCHAR(256) PRIMARY KEY, ProviderID BIGINT);
CREATE TABLE ExternalPatient (ExternalID NVARCHAR(256) PRIMARY KEY, PatientID BIGINT);

CREATE TABLE Patient (PatientID BIGINT PRIMARY KEY, OrganizationID INT, FirstName NVARCHAR(256), MiddleName NVARCHAR(256), LastName NVARCHAR(256),
  PreferredName NVARCHAR(256), Title NVARCHAR(64), NameSuffix NVARCHAR(64), Gender NVARCHAR(32), DateOfBirth DATETIME);
CREATE TABLE Exam (ExamID BIGINT PRIMARY KEY, OrganizationID INT, LocationID BIGINT, OnlineUserID BIGINT, ProviderID BIGINT,
  PatientID BIGINT, ExamCategoryID SMALLINT, TemplateID SMALLINT, CustomTemplateID BIGINT, Name NVARCHAR(256), ProcedureCode NVARCHAR(64),
  ExamDate DATETIME, Timezone NVARCHAR(128), IsDeleted BIT DEFAULT 0, IsHidden BIT DEFAULT 0);
CREATE TABLE ExamImage (ExamImageID BIGINT PRIMARY KEY, OrganizationID INT, LocationID BIGINT, OnlineUserID BIGINT, PatientID BIGINT,
  ExamID BIGINT, ImageCategoryID SMALLINT, AcquisitionDeviceID SMALLINT, RotationID SMALLINT, Image_FormatID SMALLINT,
  Thumbnail_FormatID SMALLINT, FilterID SMALLINT, AcquisitionDate DATETIME, Timezone NVARCHAR(128), ToothNumbers NVARCHAR(256) DEFAULT '',
  AcquisitionDeviceAttributes NTEXT DEFAULT '', ImagePath NVARCHAR(512), ImageWidth INT, ImageHeight INT, ImageHash NVARCHAR(128) DEFAULT '',
  ThumbnailPath NVARCHAR(512), ThumbnailWidth INT, ThumbnailHeight INT, TemplateIndex INT, IsGrayscale BIT DEFAULT 0,
  IsFlipped BIT DEFAULT 0, IsMirrored BIT DEFAULT 0, AdditionalRotation SMALLINT DEFAULT 0, IsInverted BIT DEFAULT 0,
  Gamma FLOAT DEFAULT 1, Contrast INT DEFAULT 0, BlackLevel SMALLINT DEFAULT 0, WhiteLevel SMALLINT DEFAULT 255,
  Annotations NTEXT, CalibrationLine NTEXT, CalibrationValue FLOAT, CalibratedPixelSize FLOAT, Measurements NTEXT,
  IsHidden BIT DEFAULT 0, IsDeleted BIT DEFAULT 0);

CREATE TABLE ExamImageGrade (ExamImageGradeID BIGINT PRIMARY KEY, OrganizationID INT, LocationID BIGINT, ExamImageID BIGINT, GradeID SMALLINT, Comment NTEXT);
CREATE TABLE ExamImageJustification (ExamImageJustificationID BIGINT PRIMARY KEY, OrganizationID INT, LocationID BIGINT, ExamImageID BIGINT, Justification NTEXT);
CREATE TABLE ExamImageCustomFilterLevel (ExamImageCustomFilterLevelID BIGINT PRIMARY KEY, OrganizationID INT, LocationID BIGINT, ExamImageID BIGINT, FilterLevel INT);
CREATE TABLE ExamImageAIAnalysis (ExamImageID BIGINT, AIProviderID SMALLINT, AnalysisID NVARCHAR(256), PRIMARY KEY (ExamImageID, AIProviderID));
CREATE TABLE VolumeWorkup (VolumeWorkupID BIGINT PRIMARY KEY, OrganizationID INT, LocationID BIGINT, ExamImageID BIGINT, Name NVARCHAR(256), Workup NTEXT);

CREATE TABLE CustomTemplate (CustomTemplateID BIGINT PRIMARY KEY, OrganizationID INT, LocationID BIGINT, OnlineUserID BIGINT, ExamCategoryID SMALLINT,
  Name NVARCHAR(256), ProcedureCode NVARCHAR(64), ProcedureOptions NTEXT, Template NTEXT, IsHidden BIT DEFAULT 0);
CREATE TABLE CustomTemplateOrder (CustomTemplateOrderID BIGINT PRIMARY KEY, OrganizationID INT, LocationID BIGINT, TemplateID SMALLINT,
  CustomTemplateID BIGINT, Name NVARCHAR(256), CustomOrder NTEXT);
CREATE TABLE FavoriteProcedure (FavoriteProcedureID BIGINT PRIMARY KEY, OrganizationID INT, LocationID BIGINT, Name NVARCHAR(256), ProcedureCode NVARCHAR(64),
  CustomTemplateID BIGINT, Code NVARCHAR(64));

CREATE TABLE Audit (AuditID BIGINT PRIMARY KEY, OrganizationID INT, LocationID BIGINT, OnlineUserID BIGINT, PatientID BIGINT,
  AuditActionID SMALLINT, AuditDate DATETIME, Timezone NVARCHAR(128), AdditionalInfo NTEXT);

CREATE TABLE ConvertedPatient (ConvertedPatientID BIGINT PRIMARY KEY, OrganizationID INT, PatientID BIGINT, ExternalID NVARCHAR(256),
  ExternalSystemID NVARCHAR(256), ConversionDate DATETIME);
CREATE TABLE ConvertedExam (ConvertedExamID BIGINT PRIMARY KEY, OrganizationID INT, PatientID BIGINT, ExamID BIGINT, ExamCategoryID SMALLINT,
  ExamDate DATETIME, ExternalID NVARCHAR(256), ExternalSystemID NVARCHAR(256), ConversionDate DATETIME);
CREATE TABLE ConvertedExamImage (ConvertedExamImageID BIGINT PRIMARY KEY, OrganizationID INT, PatientID BIGINT, ExamID BIGINT, ExamImageID BIGINT,
  ImageCategoryID SMALLINT, AcquisitionDate DATETIME, ExternalID NVARCHAR(256), ExternalSystemID NVARCHAR(256), ConversionDate DATETIME);
