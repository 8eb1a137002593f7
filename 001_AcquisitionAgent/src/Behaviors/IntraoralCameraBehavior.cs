/*
 * Links an intraoral video camera's hardware buttons and its DirectShow property pages to agent
 * messages. Incoming BeginAcquisition and TuneCamera messages first resolve _captureDevice from
 * the message data against the installed capture devices. The BeginAcquisition override then opens
 * a button driver chosen by device name and forwards its two button events as button messages. The
 * driver is closed on CancelAcquisition, on socket close and before a new one opens. All device
 * and dialog work runs on the main form's thread, and a static flag allows only one tuning dialog
 * at a time.
 */
namespace Acquisition_Agent.Behaviors;

using System;
using System.Linq;
using Agent.Common;
using Agent.Common.Models;
using CameraButtons;
using DirectShow;
using WebSocketSharp;
using Win32;

/// <summary>
///   Provides agent functionality to allow direct acquisition of image data using a video capture device.
/// </summary>
public class IntraoralCameraBehavior : AcquisitionBehavior
{
    /// <summary>
    /// Resolved capture device name; it is kept across messages and is null when nothing matched.
    /// </summary>
    private string? _captureDevice;

    private ICameraButton? _cameraButton;

    /// <summary>
    /// When set, the two physical buttons report as ButtonThree and ButtonFour instead of ButtonOne
    /// and ButtonTwo.
    /// </summary>
    private bool _useAlternateButtons;

    /// <summary>
    /// Static, so the guard applies across all instances of this behavior in the process.
    /// </summary>
    private static bool _isShowingPropPages;

    /// <inheritdoc />
    protected override void OnClose(CloseEventArgs e)
    {
        base.OnClose(e);

        CloseButtonInterface();
    }

    /// <inheritdoc />
    protected override void OnMessage(AgentMessage agentMessage)
    {
        // These cases run before the base handler, so the capture device is already resolved when
        // the base handles the same message.
        switch (agentMessage.Message)
        {
            case "BeginAcquisition":
                DetermineCaptureDevice(agentMessage.Data);
                break;
            case "CancelAcquisition":
                CloseButtonInterface();
                break;
            case "TuneCamera":
                DetermineCaptureDevice(agentMessage.Data);
                DoCameraTuning();
                break;
        }

        base.OnMessage(agentMessage);
    }

    /// <inheritdoc />
    protected override void BeginAcquisition(AcquisitionParameters parameters)
    {
        OpenButtonInterface(parameters);
    }

    private void DetermineCaptureDevice(string? deviceName)
    {
        if (Program.MainForm.InvokeRequired)
        {
            Program.MainForm.Invoke(new Action<string>(DetermineCaptureDevice), deviceName);
            return;
        }

        // The first installed device whose name appears inside the passed name wins; with devices
        // Cam B and Cam A and data Cam A HD, Cam A is chosen. Empty data keeps the previous
        // device, and data with no match clears it.
        var names = VideoCaptureControl.GetCaptureDeviceNames();

        if (!string.IsNullOrEmpty(deviceName))
        {
            _captureDevice = names.FirstOrDefault(deviceName.Contains);
        }

        if (string.IsNullOrEmpty(_captureDevice))
        {
            Program.Logger.LogWarning("Capture device not determined.");
            return;
        }

        Program.Logger.LogInfo($"Capture device determined: {_captureDevice}");
    }

    private void OpenButtonInterface(AcquisitionParameters parameters)
    {
        if (Program.MainForm.InvokeRequired)
        {
            Program.MainForm.Invoke(new Action<AcquisitionParameters>(OpenButtonInterface), parameters);
            return;
        }

        // Any earlier driver is closed first, so two drivers never listen at once.
        CloseButtonInterface();

        Program.Logger.LogInfo($"Opening button interface for {parameters.Name}.");

        // Unknown names, or the generic camera with neither the joystick nor the still-pin
        // setting, leave no driver, so no button events are raised.
        switch (parameters.Name)
        {
            case "GenericIntraoralCamera":
                _cameraButton = AgentSettings.UseJoyForGeneric ? new Joystick() :
                    AgentSettings.UseStillForGeneric ? new StillPin() : null;
                break;
            case "DexisDexcam3":
                _cameraButton = new Dexcam();
                break;
            case "SoProActeon":
                _cameraButton = new Sopro();
                break;
            case "DigitalDocIris":
                _cameraButton = new DigiDoc();
                break;
        }

        if (_cameraButton is null)
        {
            return;
        }

        // Read per device name from the INI data each time the interface opens.
        _useAlternateButtons = SettingsUtility.ReadAlternateSetting(AgentSettings.IniData, parameters.Name,
            AgentSettings.UseStillForGeneric);

        // Handlers are attached before Initialize, so events raised once the driver starts reach
        // them; _captureDevice may still be null here.
        _cameraButton.ButtonOne += ButtonOne;
        _cameraButton.ButtonTwo += ButtonTwo;
        _cameraButton.Initialize(_captureDevice);
    }

    private void CloseButtonInterface()
    {
        if (Program.MainForm.InvokeRequired)
        {
            Program.MainForm.Invoke(new Action(CloseButtonInterface));
            return;
        }

        if (_cameraButton is null)
        {
            return;
        }

        Program.Logger.LogInfo("Closing button interface.");
        _cameraButton.Close();
        // Clearing the field makes a repeated close return early.
        _cameraButton = null;
    }

    private void ButtonOne(object? sender, EventArgs e)
    {
        SendAgentMessage(_useAlternateButtons ? "ButtonThree" : "ButtonOne");
    }

    private void ButtonTwo(object? sender, EventArgs e)
    {
        SendAgentMessage(_useAlternateButtons ? "ButtonFour" : "ButtonTwo");
    }

    private void DoCameraTuning()
    {
        Program.Logger.LogInfo("Showing camera tuning dialog.");
        // A null result means success or a dialog that was already open; only a returned exception
        // is reported as an error.
        var ex = ShowTuningDialog();
        if (ex is null)
        {
            SendAgentMessage("TuningComplete");
        }
        else
        {
            Error("An error occurred during camera tuning.", ex);
        }
    }

    private Exception? ShowTuningDialog()
    {
        if (Program.MainForm.InvokeRequired)
        {
            // Invoke returns object, so the result from the UI thread is cast back; a null result
            // passes through the cast unchanged.
            return (Exception)Program.MainForm.Invoke(new Func<Exception?>(ShowTuningDialog));
        }

        // A second request calls ActivateInstance instead of opening more pages, and no error is
        // reported.
        if (_isShowingPropPages)
        {
            Program.Logger.LogWarning("Tuning dialog already active.");
            ActivateInstance.Activate(Properties.Resources.StringAcquisitionAgent, false);
            return null;
        }

        if (string.IsNullOrEmpty(_captureDevice))
        {
            return new Exception("Could not find the passed camera.");
        }

        var control = new VideoCaptureControl
        {
            AddToROT = AgentSettings.AddVideoGraphToROT
        };

        try
        {
            // The flag is set before the filters are built and cleared in finally, so a failure on
            // any page still releases both the guard and the filters.
            _isShowingPropPages = true;
            control.InitializeCaptureFilters(_captureDevice);

            // The three property-page sets are shown one after another; an exception from any of
            // them skips the rest and is returned.
            control.ShowVideoCaptureFilterPropertyPages(Program.MainForm.Handle, Properties.Resources.StringPropPageCaption);
            control.ShowCapturePinPropertyPages(Program.MainForm.Handle, Properties.Resources.StringPropPageCaption);
            control.ShowCrossbarPropertyPages(Program.MainForm.Handle, Properties.Resources.StringPropPageCaption);
        }
        catch (Exception ex)
        {
            return ex;
        }
        finally
        {
            _isShowingPropPages = false;
            control.FreeCaptureFilters();
        }

        return null;
    }
}
