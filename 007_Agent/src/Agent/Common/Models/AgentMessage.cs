/*
 * Defines the message names that travel over the agent's WebSocket, along with the envelope that
 * carries them: Message holds one of these names, and Data holds a JSON string nested inside the
 * outer JSON. WebSocketBehavior receives text, deserializes it into this type and compares Message
 * against these constants with ==. It builds outgoing envelopes the same way, so a receiver has to
 * parse Data a second time.
 */
namespace Agent.Common.Models
{
    /// <summary>
    /// Agent Message
    /// </summary>
    public class AgentMessage
    {
        #region BROWSER MESSAGES
        /// <summary>
        /// Each value is identical to its constant's name. A renamed value stops matching any peer
        /// that sends or expects the old literal.
        /// </summary>
        public const string AgentVersion = "AgentVersion";
        /// <summary>
        /// WebSocketBehavior.SendError places this name in AgentErrorMessage.Message rather than
        /// inside an AgentMessage envelope.
        /// </summary>
        public const string Errored = "Errored";
        public const string Initialized = "Initialized";
        public const string Armed = "Armed";
        public const string Triggered = "Triggered";
        public const string PreviewReady = "PreviewReady";
        public const string CarestreamDicomReady = "CarestreamDicomReady";
        public const string ImageReady = "ImageReady";
        public const string Compressing = "Compressing";
        public const string Anonymizing = "Anonymizing";
        public const string Combining = "Combining";
        /// <summary>
        /// WebSocketBehavior.SendFileInBlocks sends this with the block count as Data before it
        /// streams any binary blocks.
        /// </summary>
        public const string BlockTransfer = "BlockTransfer";
        public const string AcquisitionCancelled = "AcquisitionCancelled";
        public const string AcquisitionComplete = "AcquisitionComplete";
        public const string TuningComplete = "TuningComplete";
        public const string ButtonOne = "ButtonOne";
        public const string ButtonTwo = "ButtonTwo";
        public const string ButtonThree = "ButtonThree";
        public const string ButtonFour = "ButtonFour";

        // responses
        public const string DeviceFilters = "DeviceFilters";
        /// <summary>
        /// These names are sent back in answer to requests that arrive from the socket.
        /// </summary>
        public const string ImageOpened = "ImageOpened";
        public const string OfflineExamsAreAvailable = "OfflineExamsAreAvailable";
        public const string CachedImageUnavailable = "CachedImageUnavailable";
        public const string ImageShared = "ImageShared";
        public const string PatientBridged = "PatientBridged";
        public const string WorkstationSettingsRetrieved = "WorkstationSettingsRetrieved";
        #endregion

        #region SERVER MESSAGES
        /// <summary>
        /// These must remain compile-time constants, because WebSocketBehavior.GetRedactedText and
        /// UtilityBehavior use them as switch labels or in direct comparisons.
        /// </summary>
        public const string ListDevices = "ListDevices";
        /// <summary>
        /// SetParameters, OpenImage and ShareImage carry patient names, birth date and gender in
        /// Data, which WebSocketBehavior redacts before logging.
        /// </summary>
        public const string SetParameters = "SetParameters";
        public const string SetUpdatedToothNumbers = "SetUpdatedToothNumbers";
        public const string BeginAcquisition = "BeginAcquisition";
        public const string CancelAcquisition = "CancelAcquisition";
        public const string TriggerSimulation = "TriggerSimulation";
        public const string StoreImage = "StoreImage";
        public const string RemoveImage = "RemoveImage";
        public const string TuneCamera = "TuneCamera";
        public const string UpdateUrl = "UpdateUrl";
        public const string SetDeviceFilter = "SetDeviceFilter";
        public const string OpenImage = "OpenImage";
        /// <summary>
        /// UtilityBehavior compresses the binary data it received last when this arrives, then
        /// replies with the compressed bytes.
        /// </summary>
        public const string CompressImage = "CompressImage";
        public const string OfflineInfo = "OfflineInfo";
        public const string CheckForOfflineExams = "CheckForOfflineExams";
        public const string ListOfflinePatients = "ListOfflinePatients";
        public const string ListOfflineExams = "ListOfflineExams";
        public const string ListOfflineImages = "ListOfflineImages";
        public const string ProcedureSynced = "ProcedureSynced";
        public const string HideProcedure = "HideProcedure";
        public const string RequestCachedImage = "RequestCachedImage";
        public const string ShareImage = "ShareImage";
        public const string BridgePatient = "BridgePatient";
        public const string GetWorkstationSettings = "GetWorkstationSettings";
        public const string SaveWorkstationSettings = "SaveWorkstationSettings";
        #endregion

        #region Construction
        /// <summary>
        /// Initializes a new instance of the <see cref="AgentMessage" /> class.
        /// </summary>
        public AgentMessage()
        {
        }
        #endregion
        #region Message Property
        /// <summary>
        /// Gets or sets the message
        /// </summary>
        public string Message { get; set; }
        #endregion
        #region Data Property
        /// <summary>
        /// Gets or sets the message data
        /// </summary>
        public string Data { get; set; }
        #endregion
    }
}
