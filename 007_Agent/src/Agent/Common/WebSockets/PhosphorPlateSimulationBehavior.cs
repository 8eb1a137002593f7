using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Agent.Common.Models;

namespace Agent.Common.WebSockets
{
	/// <summary>
	/// The behavior for a simulated laser scanner.
	/// </summary>
	public class PhosphorPlateSimulationBehavior : AcquisitionBehaviorBase
	{
		#region Private Constants

		// Initialization actually takes ~35 seconds, but above 10s causes issues if scanner must initialize on connect.
		private const int InitializeWait = 2000;
		/// <summary>
		/// Simulated delay before each image, checked for cancellation every LongWait (250 ms), so
		/// about 20 checks per image.
		/// </summary>
		private const int ScanImageWait = 5000;
		private const int FinishScanningWait = 1000;

		#endregion

		#region Private Fields

		private int _simulationIndex;

		#endregion
		#region Protected Methods

		protected override async Task BeginAcquisition(AcquisitionParameters parameters)
		{
			if (parameters.Name == "PhosphorPlateSimulation")
			{
				await RunAcquisitionTask(AcquireSimulation);
			}
			else
			{
				await SendError("Unknown device name: " + parameters.Name + " in " + BehaviorName + " BeginAcquisition.");
			}
		}

		#endregion
		#region Private Methods

		private async Task AcquireSimulation(AcquisitionParameters parameters, CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();

			SimulationImage[] simulationImages = SimulationImage.NarrowCandidatesByCategory(SimulationImage.SimulationImages, parameters.Category);
			// ToothNumbers must be non-null; an empty array keeps all candidates of the category.
			if (parameters.ToothNumbers.Length != 0)
			{
				simulationImages = SimulationImage.NarrowCandidatesByTeeth(simulationImages, parameters.ToothNumbers);
			}
			simulationImages = simulationImages.ToArray();

			// Thread.Sleep blocks a pool thread and ignores cancellation for the whole
			// initialization delay.
			Thread.Sleep(InitializeWait);

			await SendAgentMessage("Initialized");
			await SendAgentMessage("Armed");

			cancellationToken.ThrowIfCancellationRequested();

			// The index persists across acquisitions so repeated runs step through the images; it
			// wraps when at or past the end.
			if (_simulationIndex >= simulationImages.Length)
			{
				_simulationIndex = 0;
			}

			if (simulationImages.Length == 0)
			{
				await SendError("No simulation images match the requested parameters in " + BehaviorName + " AcquireSimulation.");
				return;
			}

			do
			{
				// Simulation of the wait to scan images.
				DateTime dateTime = DateTime.Now;

				while (DateTime.Now - dateTime < System.TimeSpan.FromMilliseconds(ScanImageWait))
				{
					Thread.Sleep(LongWait);
					cancellationToken.ThrowIfCancellationRequested();
				}

				// Send a triggered connection event (which should cause the UI to connect sockets to begin image transfer).
				await SendAgentMessage("Triggered");

				// Send the next image and thumbnail.
				SimulationImage simulationImage = simulationImages[_simulationIndex];
				SimulationDeviceAttributes attributes = new SimulationDeviceAttributes
				{
					Gender = simulationImage.Gender,
					Category = parameters.Category,
					ToothNumbers = simulationImage.ToothNumbers
				};

				byte[] image = File.ReadAllBytes(simulationImage.ImagePath);
				byte[][] result = SanitizeImageHandler(image, parameters.Category, parameters.Name);

				await SendAgentMessage("ImageReady", attributes);
				await SendImageAndThumbnail(result[0], result[1]);

				_simulationIndex++;
			}
			while (!parameters.IsSingleAcquisition && _simulationIndex < simulationImages.Length);

			// Simulation of final processing.
			Thread.Sleep(FinishScanningWait);
		}
		#endregion
	}
}
