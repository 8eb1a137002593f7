/*
 * Simulates acquisition devices under the name Simulation by choosing stored sample images and
 * sending them as if a device had captured them. 3D model requests go to AcquireModelSimulation,
 * which cycles through the matches in order; all other categories go to AcquireSimulation, which
 * waits for a trigger and picks one random match. The message handler and the acquisition routine
 * share _updatedToothNumbers and _triggerSimulation under _locker. This lets the browser fire the
 * trigger early or change the tooth numbers while an acquisition is waiting.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;

using Agent.Common.Models;
using AcquisitionCategory = Agent.Common.Models.AgentCategory;

namespace Agent.Common.Behaviors
{
    public class SimulationBehavior : AcquisitionBehavior
    {
        private const Int32 InitializeWait = 1000;
        private const Int32 ArmWait = 1000;
        /// <summary>
        /// Longest time AcquireSimulation waits for a TriggerSimulation message before it triggers
        /// on its own.
        /// </summary>
        private const Int32 TriggerWait = 10000;
        private const Int32 ScanImageWait = 5000;
        private const Int32 FinishScanningWait = 1000;

        /// <summary>
        /// Guards the two fields below, which the message handler writes and the acquisition
        /// routine reads.
        /// </summary>
        private readonly Object _locker = new Object();
        private Int32[] _updatedToothNumbers;
        private Boolean _triggerSimulation;
        private Int32 _simulationIndex;

        /// <summary>
        /// The base handler runs first; the simulation-only messages are handled afterwards.
        /// </summary>
        protected override void OnMessage(AgentMessage agentMessage)
        {
            base.OnMessage(agentMessage);

            switch (agentMessage.Message)
            {
                case "SetUpdatedToothNumbers":
                    lock (_locker)
                    {
                        // Replaces any earlier pending list; the list is used up by the next
                        // trigger in AcquireSimulation.
                        _updatedToothNumbers = MessageBroker.Deserialize<Int32[]>(agentMessage.Data);
                    }
                    break;
                case "TriggerSimulation":
                    lock (_locker)
                    {
                        _triggerSimulation = true;
                    }
                    break;
            }
        }

        protected override void BeginAcquisition(AcquisitionParameters parameters)
        {
            if (parameters.Name == "Simulation")
            {
                if (parameters.Category == AcquisitionCategory.ThreeDeeModel)
                {
                    RunAcquisitionTask(AcquireModelSimulation);
                }
                else
                {
                    RunAcquisitionTask(AcquireSimulation);
                }
            }
            else
            {
                Error($"Unknown device name: {parameters.Name} in {BehaviorName} BeginAcquisition.", null);
            }
        }

        private void AcquireSimulation(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();  // fail fast before starting expensive operations

            // On platforms other than Windows, a volume request becomes a plain image request,
            // which also changes the candidate filtering and the send path further down.
            if (parameters.Category == AcquisitionCategory.ThreeDeeVolume && Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                parameters.IsImageAcquisition = true; // force image acquisition on Mac
            }

            lock (_locker)
            {
                // Clears any trigger left over from an earlier acquisition so it cannot skip this
                // acquisition's wait.
                _triggerSimulation = false;
            }

            // Simulate delay when initializing
            Thread.Sleep(InitializeWait);

            SendAgentMessage("Initialized");
            cancellationToken.ThrowIfCancellationRequested();

            // Digital sensors get a second initialize delay before arming, 2000 ms in total.
            if (parameters.Category == AcquisitionCategory.DigitalSensor)
            {
                Thread.Sleep(InitializeWait);
            }

            SendAgentMessage("Armed");

            // Wait a certain amount of time in between while waiting for trigger
            var start = DateTime.Now;

            // Polls every LongWait until TriggerWait has elapsed or a trigger arrives; in either
            // case Triggered is sent next.
            while (DateTime.Now - start < TimeSpan.FromMilliseconds(TriggerWait))
            {
                Thread.Sleep(LongWait);

                lock (_locker)
                {
                    if (_triggerSimulation)
                    {
                        break;
                    }
                }

                cancellationToken.ThrowIfCancellationRequested();
            }

            SendAgentMessage("Triggered");

            var candidates = SimulationImage.NarrowCandidatesByCategory(SimulationImage.SimulationImages, parameters.Category);

            var toothNumbers = parameters.ToothNumbers;
            
            lock (_locker)
            {
                if (_updatedToothNumbers != null)
                {
                    // The pending list is copied and cleared so it applies to this acquisition
                    // only; later acquisitions fall back to parameters.ToothNumbers.
                    toothNumbers = (Int32[])_updatedToothNumbers.Clone();
                    _updatedToothNumbers = null;
                }
            }

            if (toothNumbers.Length > 0)
            {
                candidates = SimulationImage.NarrowCandidatesByTeeth(candidates, toothNumbers);
            }
            else
            {
                // With no tooth numbers requested, only images that have no tooth numbers of their
                // own qualify.
                candidates = candidates.Where(i => i.ToothNumbers.Length == 0).ToArray();
            }

            if (parameters.Category == AcquisitionCategory.DigitalCamera)
            {
                candidates = candidates.Where(i => i.Gender == parameters.Gender).ToArray();
            }

            if (parameters.Category == AcquisitionCategory.ThreeDeeVolume)
            {
                // The file extension separates PNG images from volume files, so which set remains
                // follows IsImageAcquisition.
                candidates = parameters.IsImageAcquisition
                    ? candidates.Where(i => Path.GetExtension(i.ImagePath).ToLower() == ".png").ToArray()
                    : candidates.Where(i => Path.GetExtension(i.ImagePath).ToLower() != ".png").ToArray();
            }

            // Next(n) returns a value from 0 to n−1, so with 4 candidates matchIndex is one of 0
            // to 3, and a new Random on each call gives an unpredictable pick.
            var matchIndex = new Random().Next(candidates.Length);
            var match = candidates.ElementAt(matchIndex);

            var attributes = new SimulationDeviceAttributes { Gender = match.Gender, Category = parameters.Category, ToothNumbers = match.ToothNumbers };

            // Volumes are sent by path without being read or sanitized. Everything else is read
            // and passed through SanitizeImageHandler, whose first two elements are sent as the
            // image and its thumbnail.
            if (parameters.Category == AcquisitionCategory.ThreeDeeVolume && !parameters.IsImageAcquisition)
            {
                SendAgentMessage("ImageReady", attributes);
                SendVolumeAndThumbnail(new[] { match.ImagePath });
            }
            else
            {
                var rawImage = File.ReadAllBytes(match.ImagePath);
                var converted = SanitizeImageHandler.Invoke(rawImage, parameters.Category, parameters.Name);

                SendAgentMessage("ImageReady", attributes);
                SendImageAndThumbnail(converted[0], converted[1]);
            }
        }

        private void AcquireModelSimulation(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();  // fail fast before starting expensive operations

            var candidates = SimulationImage.NarrowCandidatesByCategory(SimulationImage.SimulationImages, parameters.Category);

            // Same PNG split as in AcquireSimulation, but no tooth or gender filtering applies to
            // models.
            candidates = parameters.IsImageAcquisition
                ? candidates.Where(i => Path.GetExtension(i.ImagePath).ToLower() == ".png").ToArray()
                : candidates.Where(i => Path.GetExtension(i.ImagePath).ToLower() != ".png").ToArray();

            var matches = candidates.ToArray();

            // Simulate delay when initializing
            Thread.Sleep(InitializeWait);

            SendAgentMessage("Initialized");
            SendAgentMessage("Armed");
            cancellationToken.ThrowIfCancellationRequested();

            // _simulationIndex persists across calls and wraps to 0 once it reaches the end of the
            // list.
            if (_simulationIndex >= matches.Length)
            {
                _simulationIndex = 0;
            }

            do
            {
                // Simulate delay to scan the image
                var start = DateTime.Now;
                while (DateTime.Now - start < TimeSpan.FromMilliseconds(ScanImageWait))
                {
                    Thread.Sleep(LongWait);
                    cancellationToken.ThrowIfCancellationRequested();
                }

                SendAgentMessage("Triggered");

                var match = matches[_simulationIndex];

                var attributes = new SimulationDeviceAttributes { Gender = match.Gender, Category = parameters.Category, ToothNumbers = match.ToothNumbers };

                // In image mode the PNG is sanitized and sent as an image; otherwise the model
                // file's bytes are sent unchanged.
                if (parameters.IsImageAcquisition)
                {
                    var rawImage = File.ReadAllBytes(match.ImagePath);
                    var converted = SanitizeImageHandler.Invoke(rawImage, parameters.Category, parameters.Name);

                    SendAgentMessage("ImageReady", attributes);
                    SendImageAndThumbnail(converted[0], converted[1]);
                }
                else
                {
                    var model = File.ReadAllBytes(match.ImagePath);

                    SendAgentMessage("ImageReady", attributes);
                    SendModelAndThumbnail(model);
                }

                // Continuous mode keeps cycling until the end of the list; single mode stops after
                // one item.
                _simulationIndex++;

            } while (parameters.IsSingleAcquisition == false && _simulationIndex < matches.Length);

            // Simulate delay when finishing, cleaning up, or checking processing queue
            Thread.Sleep(FinishScanningWait);
        }
    }
}
