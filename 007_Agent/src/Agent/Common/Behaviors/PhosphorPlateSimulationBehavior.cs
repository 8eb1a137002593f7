/*
 * Simulates a phosphor plate scanner by replaying simulation images filtered by category and, when
 * given, by tooth numbers. BeginAcquisition accepts only the device name PhosphorPlateSimulation
 * and starts AcquireSimulation through RunAcquisitionTask, which passes in the parameters and a
 * cancellation token. _simulationIndex survives between acquisitions, so successive single
 * acquisitions step through the matches in order instead of repeating the first one.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;

using Agent.Common.Models;

namespace Agent.Common.Behaviors
{
    public class PhosphorPlateSimulationBehavior : AcquisitionBehavior
    {
        private const Int32 InitializeWait = 2000;
        private const Int32 ScanImageWait = 5000;
        private const Int32 FinishScanningWait = 1000;
        
        /// <summary>
        /// Position in the current match list. At the start of an acquisition it wraps to 0 once it
        /// has reached or passed the list length.
        /// </summary>
        private Int32 _simulationIndex;

        protected override void BeginAcquisition(AcquisitionParameters parameters)
        {
            if (parameters.Name == "PhosphorPlateSimulation")
            {
                RunAcquisitionTask(AcquireSimulation);
            }
            else
            {
                Error($"Unknown device name: {parameters.Name} in {BehaviorName} BeginAcquisition.", null);
            }
        }

        private void AcquireSimulation(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();  // fail fast before starting expensive operations

            var candidates = SimulationImage.NarrowCandidatesByCategory(SimulationImage.SimulationImages, parameters.Category);

            if (parameters.ToothNumbers.Length > 0)
            {
                candidates = SimulationImage.NarrowCandidatesByTeeth(candidates, parameters.ToothNumbers);
            }

            var matches = candidates.ToArray();

            // Simulate delay when initializing
            Thread.Sleep(InitializeWait);

            SendAgentMessage("Initialized");
            SendAgentMessage("Armed");
            cancellationToken.ThrowIfCancellationRequested();

            // The wrap runs before the empty check, so with no matches the index is reset to 0 and
            // the method then reports an error. Example: with 3 matches, an index of 3 left over
            // from a previous run restarts at image 0.
            if (_simulationIndex >= matches.Length)
            {
                _simulationIndex = 0;
            }

            if (matches.Length == 0)
            {
                Error($"No simulation images match the parameters in {BehaviorName} AcquireSimulation.", null);
                return;
            }

            do
            {
                // Simulate delay to scan the image
                var start = DateTime.Now;
                // Waits about ScanImageWait in LongWait steps and checks cancellation after each
                // step, so a cancel takes effect within one step rather than after the full delay.
                while (DateTime.Now - start < TimeSpan.FromMilliseconds(ScanImageWait))
                {
                    Thread.Sleep(LongWait);
                    cancellationToken.ThrowIfCancellationRequested();
                }

                SendAgentMessage("Triggered");

                var simulation = matches[_simulationIndex];
                var attributes = new SimulationDeviceAttributes { Gender = simulation.Gender, Category = parameters.Category, ToothNumbers = simulation.ToothNumbers };

                var rawImage = File.ReadAllBytes(simulation.ImagePath);
                var converted = SanitizeImageHandler.Invoke(rawImage, parameters.Category, parameters.Name);

                // ImageReady with the attributes is sent before the image data itself.
                SendAgentMessage("ImageReady", attributes);
                SendImageAndThumbnail(converted[0], converted[1]);

                // In continuous mode the loop sends the remaining matches from the current index.
                // For example, index 1 of 3 sends images 1 and 2 and leaves the index at 3. Single
                // mode sends one image and advances the index by one.
                _simulationIndex++;

            } while (parameters.IsSingleAcquisition == false && _simulationIndex < matches.Length);

            // Simulate delay when finishing, cleaning up, or checking processing queue
            Thread.Sleep(FinishScanningWait);
        }
    }
}
