/*
 * Defines the XML document sent to the native open call, in the form XmlSerializer produces.
 * nci_open is the root; fields tagged XmlElement become child elements, and fields tagged
 * XmlAttribute become attributes of their class's element. NciWrapper.Open fills one NciOpenArgs
 * and serializes it with its ToXmlString extension. Fields left null are omitted from the output,
 * not written as empty elements or attributes.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Acquisition_Agent.Wrappers.NCI
{
    [XmlRoot(ElementName = "nci_open",IsNullable = false)]
    public class NciOpenArgs
    {
        [XmlElement(ElementName = "client")]
        public Client Client;

        [XmlElement(ElementName = "localization")]
        public Localization Localization;

        [XmlElement(ElementName = "appearance")]
        public Appearance Appearance;

        /// <summary>
        /// Media serves both image and volume. Open sets TIFF with the image folder and DICOM_ECT
        /// with the volume folder.
        /// </summary>
        [XmlElement(ElementName = "image")]
        public Media Image;

        [XmlElement(ElementName = "volume")]
        public Media Volume;

        [XmlElement(ElementName = "dicom_data")]
        public DicomData DicomData;

        [XmlElement(ElementName = "version")]
        public Version Version;

        [XmlElement(ElementName = "patient")]
        public Patient Patient;
    }

    /// <summary>
    /// Open sends a fixed application ID and the Windows user name with spaces removed.
    /// </summary>
    public class Client
    {
        [XmlAttribute(AttributeName = "application_id")]
        public string ApplicationId;

        [XmlAttribute(AttributeName = "user_id")]
        public string UserId;
    }

    public class Localization
    {
        [XmlAttribute(AttributeName = "brand")]
        public string Brand;

        [XmlAttribute(AttributeName = "language")]
        public string Language;
    }

    public class Appearance
    {
        [XmlAttribute(AttributeName = "mode")]
        public string Mode;
    }

    public class Media
    {
        [XmlAttribute(AttributeName = "format")]
        public string Format;

        [XmlAttribute(AttributeName = "path")]
        public string Path;
    }

    /// <summary>
    /// Groups the DICOM settings under dicom_data. Open gives the series and the three module
    /// uid_root attributes the same root.
    /// </summary>
    public class DicomData
    {
        [XmlElement(ElementName = "application")]
        public DicomApplication Application;

        [XmlElement(ElementName = "series")]
        public DicomSeries Series;

        [XmlElement(ElementName = "sop_common_module")]
        public DicomSopCommonModule SopCommonModule;

        [XmlElement(ElementName = "frame_of_reference_module")]
        public DicomForModule ForModule;

        [XmlElement(ElementName = "irradiation_event_identification_module")]
        public DicomIeiModule IeiModule;

        [XmlElement(ElementName = "patient")]
        public DicomPatient Patient;

        /// <summary>
        /// XmlElement on a list writes one private_tag element per item with no wrapping element,
        /// so the empty list Open supplies writes nothing.
        /// </summary>
        [XmlElement(ElementName = "private_tag")]
        public List<DicomPrivateTag> PrivateTags;

        [XmlElement(ElementName = "study")]
        public DicomStudy Study;
    }

    public class DicomApplication
    {
        [XmlAttribute(AttributeName = "implementation_class_uid")]
        public string ImplementationClassId;

        [XmlAttribute(AttributeName = "implementation_version_name")]
        public string ImplementationVersionName;

        [XmlAttribute(AttributeName = "software_version")]
        public string SoftwareVersion;
    }

    public class DicomSeries
    {
        [XmlAttribute(AttributeName = "instance_uid_root")]
        public string InstanceUidRoot;

        [XmlAttribute(AttributeName = "number")]
        public string Number;
    }

    public class DicomSopCommonModule
    {
        [XmlAttribute(AttributeName = "sop_instance_uid_root")]
        public string SopInstanceUidRoot;
    }

    public class DicomForModule
    {
        [XmlAttribute(AttributeName = "frame_of_reference_uid_root")]
        public string ForuidRoot;
    }

    public class DicomIeiModule
    {
        [XmlAttribute(AttributeName = "irradiation_event_uid_root")]
        public string IeuidRoot;
    }

    /// <summary>
    /// The four strings become attributes on the patient start tag. OtherIDs, left null by Open,
    /// would add other_id child elements.
    /// </summary>
    public class DicomPatient
    {
        [XmlAttribute(AttributeName = "birth_date")]
        public string BirthDate;

        [XmlAttribute(AttributeName = "name")]
        public string Name;

        [XmlElement(ElementName = "other_id")]
        public List<OtherId> OtherIDs;

        [XmlAttribute(AttributeName = "patient_id")]
        public string PatientId;

        [XmlAttribute(AttributeName = "sex")]
        public string Sex;
    }

    public class DicomPrivateTag
    {
        [XmlAttribute(AttributeName = "element")]
        public string Element;

        [XmlAttribute(AttributeName = "group")]
        public string Group;

        [XmlAttribute(AttributeName = "name")]
        public string Name;

        /// <summary>
        /// Becomes the element's text content, while group, element, name and vr are attributes.
        /// </summary>
        [XmlText]
        public string Value;

        [XmlAttribute(AttributeName = "vr")]
        public string Vr;
    }

    public class DicomStudy
    {
        [XmlAttribute(AttributeName = "date")]
        public string Date;

        [XmlAttribute(AttributeName = "instance_uid")]
        public string InstanceId;

        [XmlAttribute(AttributeName = "referring_physician_name")]
        public string ReferringPhysicianName;

        [XmlAttribute(AttributeName = "study_id")]
        public string StudyId;

        [XmlAttribute(AttributeName = "time")]
        public string Time;
    }

    /// <summary>
    /// Each entry of DicomPatient.OtherIDs becomes an other_id element whose text is Value.
    /// </summary>
    public class OtherId
    {
        [XmlText]
        public string Value;
    }

    /// <summary>
    /// Inside this namespace, the name Version resolves to this class, so NciWrapper's new Version
    /// builds it and must write the system type as System.Version.
    /// </summary>
    public class Version
    {
        [XmlAttribute(AttributeName = "description")]
        public string Description;

        [XmlAttribute(AttributeName = "number")]
        public string Number;
    }

    /// <summary>
    /// Open writes the same ID and Last^First name here as in dicom_data.
    /// </summary>
    public class Patient
    {
        [XmlAttribute(AttributeName = "id")]
        public string Id;

        [XmlAttribute(AttributeName = "name")]
        public string Name;
    }
}
