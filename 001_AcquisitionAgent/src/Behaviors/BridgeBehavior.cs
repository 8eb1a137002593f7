using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using Acquisition_Agent.Wrappers.Acteon;
using Acquisition_Agent.Wrappers.Carestream;
using Acquisition_Agent.Wrappers.DexisSoftware;
using Acquisition_Agent.Wrappers.Medit;
using Acquisition_Agent.Wrappers.OppWebAPI;
using Acquisition_Agent.Wrappers.Planmeca;
using Acquisition_Agent.Wrappers.Sidexis;
using Acquisition_Agent.Wrappers.VixWin;
using Agent.Common;
using Agent.Common.Behaviors;
using Agent.Common.Models;
using GalneZo.Common;

namespace Acquisition_Agent.Behaviors
{
    /// <summary>
    /// Opens another imaging program with a patient (BridgePatient), the same way the software
    /// bridges do before an acquisition, and answers PatientBridged.
    /// </summary>
    public class BridgeBehavior : LoggedBehavior
    {
        protected override void OnMessage(AgentMessage agentMessage)
        {
            if (agentMessage.Message != AgentMessage.BridgePatient)
                return;

            var parameters = MessageBroker.Deserialize<BridgePatientParameters>(agentMessage.Data);
            try
            {
                if (BridgePatient(parameters))
                    SendAgentMessage(AgentMessage.PatientBridged);
                else
                    Error($"Unknown bridge: {parameters.Bridge} in {BehaviorName} BridgePatient.", null);
            }
            catch (Exception e)
            {
                Error($"An error occurred bridging the patient to {parameters.Bridge}.", e);
            }
        }

        private static bool BridgePatient(BridgePatientParameters patient)
        {
            var patientId = patient.PatientId.ToString(CultureInfo.InvariantCulture);

            switch (patient.Bridge)
            {
                case "DexisSoftware":
                    DexisSoftwareWrapper.OpenDexis(patientId, patient.LastName, patient.FirstName, patient.DateOfBirth, patient.Gender, CancellationToken.None);
                    return true;
                case "SidexisSoftware":
                    if (patient.DateOfBirth == null)
                        throw new Exception("SIDEXIS requires a patient date of birth!");
                    var cardId = Slida.PatientIdToCardId(patientId);
                    var dateOfBirth = ((long)patient.DateOfBirth).ToDateTimeFromEpochMilliseconds();
                    Slida.WriteN(patient.LastName, patient.FirstName, dateOfBirth, cardId);
                    Slida.WriteA(patient.LastName, patient.FirstName, dateOfBirth, cardId, "0");
                    Slida.ActivateSidexis();
                    return true;
                case "RomexisSoftware":
                    PmBridge.DxStart();
                    var imageCount = new PmBridge.ImageCount();
                    var returnCode = PmBridge.DxSelectPatient_Ext(patientId, ref imageCount);
                    if (returnCode == PmBridge.PMB_PATIENT_NOT_FOUND)
                        returnCode = PmBridge.DxInsertPatientW(Encoding.ASCII.GetBytes(patientId), patient.LastName, patient.FirstName,
                            Encoding.ASCII.GetBytes(patient.DateOfBirth == null ? string.Empty : ((long)patient.DateOfBirth).ToDateTimeFromEpochMilliseconds().ToString("yyyyMMdd")), string.Empty);
                    PmBridge.CheckPmBridgeReturn("DxSelectPatient_Ext", returnCode);
                    return true;
                case "DtxStudioSoftware":
                    using (var dtx = new OPPWebAPIClient())
                    {
                        dtx.Connect().Wait();
                        dtx.UpdatePatient(new OPPWebAPIContracts.DTXPatient
                        {
                            id = patientId,
                            birthdate = patient.DateOfBirth == null ? string.Empty : ((long)patient.DateOfBirth).ToDateTimeFromEpochMilliseconds().ToString("yyyyMMdd"),
                            firstName = patient.FirstName,
                            lastName = patient.LastName,
                            gender = patient.Gender
                        }, false).Wait();
                    }
                    return true;
                case "CarestreamSoftware":
                    if (!CarestreamWrapper.Initialize())
                        throw new Exception("Carestream library could not be initialized!");
                    CarestreamWrapper.Stop();
                    CarestreamWrapper.StartAndSendPatient(patientId, patient.FirstName, patient.LastName, patient.DateOfBirth, patient.Gender);
                    return true;
                case "VixWinSoftware":
                    VixWinWrapper.StartVixWin(patientId, patient.LastName, patient.FirstName, false);
                    return true;
                case "ActeonAisSoftware":
                    if (!(AisWrapper.CheckAisSoftwareVersion() >= new Version("1.4")))
                        throw new Exception("The version of the AIS software is not supported.");
                    AisWrapper.StartAndSendPatient(patientId, patient.LastName, patient.FirstName);
                    return true;
                case "PrexionSoftware":
                    Process.Start(new ProcessStartInfo(Path.Combine(AgentSettings.PreXionApplicationPath, "PreXion3DViewer.exe"))
                    {
                        Arguments = $"-l shared -p shared -OneInstance -pid {patientId}",
                        UseShellExecute = false
                    });
                    return true;
                case "MeditSoftware":
                    MeditWrapper.LaunchMeditLink(patientId, patient.FirstName, patient.LastName, patient.DateOfBirth, patient.Gender);
                    return true;
                default:
                    return false;
            }
        }
    }
}
