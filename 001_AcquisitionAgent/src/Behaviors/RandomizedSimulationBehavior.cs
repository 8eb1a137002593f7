/*
 * Simulates a device by picking a random stored sample and sending it through the same message
 * sequence as a real acquisition. OnMessage raises a flag when a TriggerSimulation message
 * arrives. The worker clears it at the start and waits for it up to TriggerWait, so Trigger comes
 * either on request or after the timeout. Candidates are narrowed by category, teeth, gender and
 * file extension. The pick is sent as model data, a volume path or image data, and grayscale
 * images get randomly inverted pixels first.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Agent.Common;
using Agent.Common.Behaviors;
using Agent.Common.Models;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using SixLabors.ImageSharp.Formats.Png;

namespace Acquisition_Agent.Behaviors
{
    public class RandomizedSimulationBehavior : AcquisitionBehavior
    {
        #region Private Members
        /// <summary>
        /// Wait durations in milliseconds, used with Thread.Sleep and TimeSpan.FromMilliseconds.
        /// </summary>
        private const int InitializeWait = 1000;
        private const int ArmWait = 1000;
        private const int TriggerWait = 10000;
        /// <summary>
        /// Guards _triggerSimulation, which OnMessage writes and the worker reads.
        /// </summary>
        private readonly object _locker = new object();

        /// <summary>
        /// Set by a TriggerSimulation message and cleared at the start of each simulated
        /// acquisition.
        /// </summary>
        private bool _triggerSimulation;
        #endregion

        protected override void OnMessage(AgentMessage agentMessage)
        {
            // The base handling runs first, and only then does the trigger request flag get set.
            base.OnMessage(agentMessage);

            if (agentMessage.Message == AgentMessageIdentifiers.TriggerSimulation)
            {
                lock (_locker)
                {
                    _triggerSimulation = true;
                }
            }
        }

        protected override void BeginAcquisition(AcquisitionParameters parameters)
        {
            if (parameters.Name == DeviceNames.Simulation)
            {
                RunAcquisitionTask(AcquireSimulation);
            }
            else
            {
                Error($"Unknown device name: {parameters.Name} in {BehaviorName} BeginAcquisition.");
            }
        }

        private void AcquireSimulation(AcquisitionParameters parameters, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // 3d volumes are only supported on Windows
            if (parameters.Category == AgentCategory.ThreeDeeVolume && Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                // Off Windows a volume request is turned into an image acquisition. This changes
                // the shared parameters object, so the .png filter and the image branch below
                // apply.
                parameters.IsImageAcquisition = true;
            }

            lock (_locker)
            {
                // A trigger request left from an earlier run is cleared, so it cannot end this
                // run's wait at once.
                _triggerSimulation = false;
            }

            Thread.Sleep(InitializeWait);

            SendAgentMessage(AgentMessageIdentifiers.Initialize);

            cancellationToken.ThrowIfCancellationRequested();

            if (parameters.Category == AgentCategory.DigitalSensor)
            {
                // Only the DigitalSensor category gets the extra ArmWait before Arm.
                Thread.Sleep(ArmWait);
            }

            // Simulate Armed
            SendAgentMessage(AgentMessageIdentifiers.Arm);

            var startTime = DateTime.Now;

            // Each pass sleeps LongWait, then checks the flag and then the token. Trigger is sent
            // either way, at the latest about 10 seconds after Arm plus one LongWait.
            while ((DateTime.Now - startTime) < TimeSpan.FromMilliseconds(TriggerWait))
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

            // Simulate Triggered
            SendAgentMessage(AgentMessageIdentifiers.Trigger);

            var candidates = SimulationImage.NarrowCandidatesByCategory(SimulationImage.SimulationImages,
                                                                        parameters.Category);

            //If a tooth number was specified, narrow the candidates by the requested teeth.

            if (parameters.ToothNumbers.Length != 0)
            {
                // With tooth numbers requested, the candidates are narrowed to those teeth.
                candidates = SimulationImage.NarrowCandidatesByTeeth(candidates, parameters.ToothNumbers);
            }
            else
            {
                //otherwise, only send images with no teeth specified. It would be confusing to send
                //images based on a tooth.
                candidates = candidates.Where(i => i.ToothNumbers.Length == 0).ToArray();
            }

            //For Simulation for cameras we only want to send images with gender matching to what was selected.
            if (parameters.Category == AgentCategory.DigitalCamera)
            {
                // Camera candidates must match the requested gender.
                candidates = candidates.Where(i => i.Gender == parameters.Gender).ToArray();
            }

            //For 3D images, models and volumes are distinguished from 2D images by the .png extension only
            if (parameters.Category == AgentCategory.ThreeDeeModel || parameters.Category == AgentCategory.ThreeDeeVolume)
            {
                // For 3D categories, an image acquisition keeps only .png samples and any other
                // request keeps only non-.png samples. The extension is compared
                // case-insensitively.
                candidates = parameters.IsImageAcquisition ? candidates.Where(i => Path.GetExtension(i.ImagePath).ToLower() == ".png").ToArray() : candidates.Where(i => Path.GetExtension(i.ImagePath).ToLower() != ".png").ToArray();
            }

            // Next(n) returns a value from 0 to n-1. With no candidates it returns 0, and
            // ElementAt(0) then throws ArgumentOutOfRangeException.
            var candidateIndex = new Random().Next(candidates.Length);
            var candidate = candidates.ElementAt(candidateIndex);

            // The attributes describe the chosen sample, not the request, apart from the category.
            var deviceAttributes = new SimulationDeviceAttributes
            {
                Gender = candidate.Gender,
                Category = parameters.Category,
                ToothNumbers = candidate.ToothNumbers
            };

            // Handle 3d import model case
            if (parameters.Category == AgentCategory.ThreeDeeModel && !parameters.IsImageAcquisition)
            {
                // Model samples are sent as raw file bytes.
                var fileData = File.ReadAllBytes(candidate.ImagePath);
                SendAgentMessage(AgentMessageIdentifiers.ImageReady, deviceAttributes);
                SendModelAndThumbnail(fileData);
            }
            //Handle 3D volume import cases
            else if (parameters.Category == AgentCategory.ThreeDeeVolume && !parameters.IsImageAcquisition)
            {
                SendAgentMessage(AgentMessageIdentifiers.ImageReady, deviceAttributes);
                // Volume samples are sent by path, not as loaded data.
                SendVolumeAndThumbnail(new string[] { candidate.ImagePath });
            }
            // All other cases are sent as image data
            else 
            {
                // The image branch also covers 3D categories when IsImageAcquisition is set.
                var fileData = File.ReadAllBytes(candidate.ImagePath);

                //When it should look as though it is an image capture we alter the image data to something different.
                //This helps us tell the difference between file import and simulation.
                //Randomly chosen pixels of grayscale images are inverted.
                if (AgentCategory.IsGrayscale(parameters.Category))
                {
                    // Loading as L8 decodes the sample to 8-bit grayscale, whatever its stored
                    // format.
                    using (var image = Image.Load<L8>(fileData))
                    {
                        var random = new Random();
                        // The pixel count is random, from Height/2 up to Height-1. For a height of
                        // 1000 that means 500 to 999 pixels, and a height of 1 gives none. Row and
                        // column picks are independent, so one pixel can be chosen twice and end
                        // up back at its original value.
                        var randomRows = new int[random.Next(image.Height / 2, image.Height)];
                        for (var i = 0; i < randomRows.Length; i++)
                        {
                            randomRows[i] = random.Next(image.Height);
                        }

                        var randomCols = new int[randomRows.Length];
                        for (var i = 0; i < randomCols.Length; i++)
                        {
                            randomCols[i] = random.Next(image.Width);
                        }

                        image.ProcessPixelRows(accessor =>
                        {
                            for (var i = 0; i < randomRows.Length; i++)
                            {
                                var rowSpan = accessor.GetRowSpan(randomRows[i]);
                                ref var gray = ref rowSpan[randomCols[i]];
                                // Inversion maps a value v to 255 - v, so 40 becomes 215.
                                gray.PackedValue = (byte)(255 - gray.PackedValue);  // Invertiere grayscale value
                            }
                        });

                        // Encode back to PNG format
                        using (var memoryStream = new MemoryStream())
                        {
                            // Speichere als PNG im Memory
                            image.SaveAsPng(memoryStream, new PngEncoder()
                            {
                                ColorType = PngColorType.Grayscale
                            });
                            // The original bytes are replaced by a grayscale PNG encoding of the
                            // changed image.
                            fileData = memoryStream.ToArray();
                        }
                    }
                }

                // SanitizeImageHandler gets the bytes, category and device name, and its first two
                // results are passed in that order to SendImageAndThumbnail.
                var data = SanitizeImageHandler.Invoke(fileData, parameters.Category, parameters.Name);

                SendAgentMessage(AgentMessageIdentifiers.ImageReady, deviceAttributes);
                SendImageAndThumbnail(data[0], data[1]);
            }
        }
    }
}
