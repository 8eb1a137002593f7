/*
 * Reads and writes one workstation settings JSON file under the machine-wide application data
 * folder on behalf of the browser. A get request returns the file text, or an empty object when
 * the file is absent, in a WorkstationSettingsRetrieved message; a save request validates the text
 * and overwrites the file. In both directions the text is first checked with JsonDocument.Parse,
 * so malformed JSON is reported through Error and is neither sent to the browser nor written to
 * disk.
 */
using System;
using System.IO;
using System.Text.Json;

using Agent.Common.Models;


namespace Agent.Common.Behaviors
{
    public class SettingsBehavior : LoggedBehavior
    {
        /// <summary>
        /// Shared by every instance; it resolves to CommonApplicationData\Acquisition
        /// Agent\WorkstationSettings.json, a location common to all users of the machine.
        /// </summary>
        private static readonly string SettingsFilePath = System.IO.Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
            "Acquisition Agent",
            "WorkstationSettings.json");

        /// <summary>
        /// Message names other than the two below are ignored without a reply.
        /// </summary>
        protected override void OnMessage(AgentMessage agentMessage)
        {
            switch (agentMessage.Message)
            {
                case "GetWorkstationSettings":
                    GetWorkstationSettings();
                    break;
                case "SaveWorkstationSettings":
                    SaveWorkstationSettings(agentMessage.Data);
                    break;
            }
        }


        private void GetWorkstationSettings()
        {
            try
            {
                string settingsJson;

                if (File.Exists(SettingsFilePath))
                {
                    // The parse result that follows is discarded; the parse is there only to throw
                    // JsonException on a malformed file, which skips the send and reports an error
                    // instead.
                    settingsJson = File.ReadAllText(SettingsFilePath);

                    // Validate JSON before sending
                    JsonDocument.Parse(settingsJson);
                }
                else
                {
                    // Return empty JSON if file doesn't exist — not an error, just means no settings saved yet
                    settingsJson = "{}";
                    MessageBroker.Logger.LogInfo($"Workstation settings file not found at {SettingsFilePath}");
                }

                // Always send back to browser so it gets a proper response
                SendAgentMessage("WorkstationSettingsRetrieved", settingsJson);
            }
            catch (JsonException jsonEx)
            {
                MessageBroker.Logger.LogError($"Workstation settings file contains invalid JSON: {jsonEx.Message}");
                // Error logs the problem again and sends an AgentErrorMessage in place of the
                // settings response.
                Error("Workstation settings file contains invalid JSON", jsonEx);
            }
            catch (Exception ex)
            {
                MessageBroker.Logger.LogError($"Error reading workstation settings: {ex.Message}");
                Error("Error reading workstation settings", ex);
            }
        }

        private void SaveWorkstationSettings(string settingsJson)
        {
            try
            {
                // Validate JSON before writing to disk
                JsonDocument.Parse(settingsJson);

                // Make sure the directory exists before writing
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsFilePath));

                // Replaces any existing file completely; the browser's JSON text is stored exactly
                // as received, without reformatting.
                File.WriteAllText(SettingsFilePath, settingsJson);

                MessageBroker.Logger.LogInfo($"Workstation settings saved to {SettingsFilePath}");
                // No success message is sent back
            }
            catch (JsonException jsonEx)
            {
                MessageBroker.Logger.LogError($"Invalid JSON provided for workstation settings: {jsonEx.Message}");
                Error("Cannot save invalid JSON to workstation settings", jsonEx);
            }
            catch (UnauthorizedAccessException unauthorizedEx)
            {
                MessageBroker.Logger.LogError($"Permission denied writing to {SettingsFilePath}: {unauthorizedEx.Message}");
                // Caught separately so that a permissions problem on the shared folder gets its
                // own message instead of the generic failure.
                Error("Permission denied writing workstation settings.", unauthorizedEx);
            }
            catch (Exception ex)
            {
                MessageBroker.Logger.LogError("Error saving workstation settings.", ex);
                Error("Failed to save workstation settings.", ex);
            }
        }
    }
}
