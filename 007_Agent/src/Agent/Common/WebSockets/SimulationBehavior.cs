using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Agent.Common.Models;

//
// Agent
// SimulationBehavior.cs
//

namespace Agent.Common.WebSockets
{
    /// <summary>
    /// A behavior to simulate hardware device communication
    /// </summary>
    public class SimulationBehavior : AcquisitionBehaviorBase
    {
        #region Constants

        private const int InitializeWait = 1000;
        private const int ArmWait = 1000;
        private const int TriggerWait = 10000;
        private const int ScanImageWait = 5000;
        private const int FinishScanningWait = 1000;

        #endregion

        #region Fields

        private readonly object _locker = new object();
        private bool _triggerSimulation;
        private int _simulationIndex;

        #endregion

        #region Methods

        /// <summary>
        /// The handler function for receiving an Agent Message
        /// </summary>
        /// <param name="agentMessage">The deserialized incoming message</param>
        /// <returns>An awaitable task</returns>
        protected override async Task OnMessage(AgentMessage agentMessage)
        {
            if (agentMessage.Message == "TriggerSimulation")
            {
                lock (_locker)
                {
                    _triggerSimulation = true;
                }
            }
            else
            {
                await base.OnMessage(agentMessage);
            }
        }

        /// <summary>
        /// Handle the begin acquisition message
        /// </summary>
        /// <param name="parameters">The acquisition parameters</param>
        /// <returns>A task</returns>
        protected override async Task BeginAcquisition(AcquisitionParameters parameters)
        {
            if (parameters.Name == "Simulation")
            {
                if (parameters.Category == "ThreeDeeModel")
                    await RunAcquisitionTask(AcquireModelSimulation);
                else
                    await RunAcquisitionTask(AcquireSimulation);
            }
            else
            {
                await SendError($"Unknown device name: {parameters.Name} in {BehaviorName} BeginAcquisition.");
            }
        }

        private async Task AcquireSimulation(AcquisitionParameters parameters,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (parameters.Category == "ThreeDeeVolume" && Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                parameters.IsImageAcquisition = true;
            }

            lock (_locker)
            {
                _triggerSimulation = false;
            }

            Thread.Sleep(InitializeWait);
            await SendAgentMessage("Initialized");
            cancellationToken.ThrowIfCancellationRequested();

            if (parameters.Category == "DigitalSensor")
                Thread.Sleep(ArmWait);
            await SendAgentMessage("Armed");

            var endTime = DateTime.Now;
            while (DateTime.Now - endTime < TimeSpan.FromMilliseconds(TriggerWait))
            {
                Thread.Sleep(LongWait);
                lock (_locker)
                {
                    if (_triggerSimulation)
                        break;
                }
                cancellationToken.ThrowIfCancellationRequested();
            }

            await SendAgentMessage("Triggered");

            var categoryNarrowedCandidates = SimulationImage.NarrowCandidatesByCategory(SimulationImage.SimulationImages, parameters.Category);
            if (parameters.ToothNumbers.Length > 0)
                categoryNarrowedCandidates = SimulationImage.NarrowCandidatesByTeeth(categoryNarrowedCandidates, parameters.ToothNumbers);
            else
                categoryNarrowedCandidates = categoryNarrowedCandidates.Where(i => i.ToothNumbers.Length == 0).ToArray();

            if (parameters.Category == "DigitalCamera")
            {
                categoryNarrowedCandidates = categoryNarrowedCandidates.Where(i => i.Gender == parameters.Gender).ToArray();
            }

            if (parameters.Category == "ThreeDeeVolume")
            {
                categoryNarrowedCandidates = parameters.IsImageAcquisition ? categoryNarrowedCandidates.Where(i => Path.GetExtension(i.ImagePath).ToLower() == ".png").ToArray()
                    : categoryNarrowedCandidates.Where(i => Path.GetExtension(i.ImagePath).ToLower() != ".png").ToArray();
            }

            var simulationImage = categoryNarrowedCandidates.ElementAt(new Random().Next(categoryNarrowedCandidates.Length));
            var simulationDeviceAttributes = new SimulationDeviceAttributes
            {
                Gender = simulationImage.Gender,
                Category = parameters.Category,
                ToothNumbers = simulationImage.ToothNumbers
            };

            if (parameters.Category == "ThreeDeeVolume"
                && !parameters.IsImageAcquisition)
            {
                await SendAgentMessage("ImageReady", simulationDeviceAttributes);
                await SendVolumeAndThumbnail(new[] { simulationImage.ImagePath });
            }
            else
            {
                var image = File.ReadAllBytes(simulationImage.ImagePath);
                var sanitizedImage = SanitizeImageHandler(image, parameters.Category, parameters.Name);

                await SendAgentMessage("ImageReady", simulationDeviceAttributes);
                await SendImageAndThumbnail(sanitizedImage[0], sanitizedImage[1]);
            }
        }

        private async Task AcquireModelSimulation(AcquisitionParameters parameters,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var categoryNarrowedCandidates = SimulationImage.NarrowCandidatesByCategory(SimulationImage.SimulationImages, parameters.Category);
            categoryNarrowedCandidates = parameters.IsImageAcquisition
                ? categoryNarrowedCandidates.Where(i => Path.GetExtension(i.ImagePath).ToLower() == ".png").ToArray()
                : categoryNarrowedCandidates.Where(i => Path.GetExtension(i.ImagePath).ToLower() != ".png").ToArray();
            var initialCategoryNarrowedCandidatesArray = categoryNarrowedCandidates.ToArray();

            Thread.Sleep(InitializeWait);
            await SendAgentMessage("Initialized");
            await SendAgentMessage("Armed");
            cancellationToken.ThrowIfCancellationRequested();

            if (_simulationIndex >= initialCategoryNarrowedCandidatesArray.Length)
                _simulationIndex = 0;

            do
            {
                var endTime = DateTime.Now;
                while (DateTime.Now - endTime < TimeSpan.FromMilliseconds(ScanImageWait))
                {
                    Thread.Sleep(LongWait);
                    cancellationToken.ThrowIfCancellationRequested();
                }

                await SendAgentMessage("Triggered");

                var currentCandidate = initialCategoryNarrowedCandidatesArray[_simulationIndex];
                var simulationDeviceAttributes = new SimulationDeviceAttributes
                {
                    Gender = currentCandidate.Gender,
                    Category = parameters.Category,
                    ToothNumbers = currentCandidate.ToothNumbers
                };

                if (parameters.IsImageAcquisition)
                {
                    var image = File.ReadAllBytes(currentCandidate.ImagePath);
                    var sanitizedImage = SanitizeImageHandler(image, parameters.Category, parameters.Name);

                    await SendAgentMessage("ImageReady", simulationDeviceAttributes);
                    await SendImageAndThumbnail(sanitizedImage[0], sanitizedImage[1]);
                }
                else
                {
                    var model = File.ReadAllBytes(currentCandidate.ImagePath);

                    await SendAgentMessage("ImageReady", simulationDeviceAttributes);
                    await SendModelAndThumbnail(model);
                }

                _simulationIndex++;
            } while (!parameters.IsSingleAcquisition && _simulationIndex < initialCategoryNarrowedCandidatesArray.Length);

            Thread.Sleep(FinishScanningWait);
        }
        #endregion
    }
}
