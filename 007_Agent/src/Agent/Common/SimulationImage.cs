/*
 * Holds a fixed catalog of sample images and models, each tagged with categories and the tooth
 * numbers it shows, and picks the best matches for a request. InitializeSimulationImages fills the
 * static SimulationImages array from a directory path. Callers then pass that array, or a subset
 * of it, through NarrowCandidatesByCategory and NarrowCandidatesByTeeth to reach the entries whose
 * file paths fit. Both narrowing methods return new arrays in input order and may return several
 * tied entries or none, so choosing among them is left to the caller. SimulationImages stays null
 * until initialization has run.
 */
using System.IO;
using System.Linq;

namespace Agent.Common
{
    public class SimulationImage
    {
        /// <summary>
        /// Set only by InitializeSimulationImages, which replaces the whole array in one
        /// assignment.
        /// </summary>
        public static SimulationImage[] SimulationImages { get; private set; }

        /// <summary>
        /// Full path formed by joining the initialization directory with a file name; nothing
        /// checks that the file exists.
        /// </summary>
        public string ImagePath { get; set; }

        /// <summary>
        /// Every catalog entry sets this to the empty string, and neither narrowing method reads
        /// it.
        /// </summary>
        public string Gender { get; set; }

        /// <summary>
        /// Matched by NarrowCandidatesByCategory using exact, case-sensitive string comparison; an
        /// entry can carry more than one category.
        /// </summary>
        public string[] Categories { get; set; }

        /// <summary>
        /// Compared against the requested teeth in NarrowCandidatesByTeeth. An empty array means
        /// the entry shows no particular teeth, and such an entry wins only when nothing better
        /// matches.
        /// </summary>
        public int[] ToothNumbers { get; set; }

        /// <summary>
        /// Keeps the candidates whose Categories contain category. For example, "PhosphorPlate"
        /// keeps catalog entries 1 to 19 but none of the sensor-only entries 20 to 29. Returns an
        /// empty array when nothing matches.
        /// </summary>
        public static SimulationImage[] NarrowCandidatesByCategory(SimulationImage[] candidates, string category)
        {
            return candidates.Where(i => i.Categories.Contains(category)).ToArray();
        }

        /// <summary>
        /// Selects in two passes. First it keeps the candidates that contain the most requested
        /// teeth. Then, among those, it keeps the ones with the fewest teeth that were not
        /// requested, so the tightest fit wins. Ties survive both passes and are returned together,
        /// in input order.
        /// </summary>
        public static SimulationImage[] NarrowCandidatesByTeeth(SimulationImage[] candidates, int[] toothNumbers)
        {
            // 5. reduce images to closest number to the ones desired
            int matches = 0;
            var list = new System.Collections.Generic.List<SimulationImage>();
            foreach (var image in candidates)
            {
                // Counts how many requested teeth the image shows; a tooth listed twice in the
                // request counts twice.
                int imageMatches = toothNumbers.Count(tooth => image.ToothNumbers.Contains(tooth));
                // Because the count starts at zero, an image with no matching teeth is kept until
                // a better one appears. If no image shows any requested tooth, every candidate
                // passes to the second round.
                if (imageMatches > matches)
                {
                    list.Clear();
                    list.Add(image);
                    matches = imageMatches;
                }
                else if (imageMatches == matches)
                {
                    list.Add(image);
                }
            }
            // Example request {16, 17} against sensor entries: FMX_01 {16,17,18} and FMX_15
            // {16,17,18,46,47,48} both show 2 teeth and survive, while FMX_02 {14,15,16,54,55}
            // shows 1 and is dropped.
            candidates = list.ToArray();
            list.Clear();
            // matches now tracks the smallest extra-tooth count seen; starting at int.MaxValue
            // ensures the first candidate sets it.
            matches = int.MaxValue;
            foreach (var image in candidates)
            {
                // Extra teeth are the image's tooth count minus its matches. FMX_01 gives 3 - 2 =
                // 1 and FMX_15 gives 6 - 2 = 4, so FMX_01 alone is returned for the request above.
                int missingMatches = image.ToothNumbers.Length - toothNumbers.Count(tooth => image.ToothNumbers.Contains(tooth));
                if (missingMatches < matches)
                {
                    list.Clear();
                    list.Add(image);
                    matches = missingMatches;
                }
                else if (missingMatches == matches)
                {
                    list.Add(image);
                }
            }

            // With an empty request every image has zero matches, so the second pass favors the
            // entries with the fewest teeth, which are those with an empty ToothNumbers, such as
            // entry 19 among the sensor images. An empty candidates array yields an empty result.
            return list.ToArray();
        }

        /// <summary>
        /// Builds forty fixed entries whose paths are joined onto simulationImagesPath and
        /// publishes them as SimulationImages, replacing any earlier catalog. The array is filled
        /// completely before the final assignment, so SimulationImages is never set to a partly
        /// built array. Calling the method again with another directory rebuilds every entry.
        /// </summary>
        public static void InitializeSimulationImages(string simulationImagesPath)
        {
            // The size must equal the highest index used plus one. An index left unfilled would
            // hold null, and the narrowing methods would fail on that entry.
            SimulationImage[] images = new SimulationImage[40];

            // Categories used in this catalog are "Cephalometric", "DigitalSensor",
            // "PhosphorPlate", "Panoramic", "ThreeDeeModel" and "ThreeDeeVolume"; a category
            // passed to NarrowCandidatesByCategory must match one of these exactly to find
            // anything. This entry lists no teeth, so only its category selects it.
            images[0] = new SimulationImage()
            {
                Categories = new string[] { "Cephalometric" },
                Gender = string.Empty,
                ImagePath = Path.Combine(simulationImagesPath, "CEPH_01.png"),
                ToothNumbers = new int[] { }
            };

            // Entries 1 to 18 carry both DigitalSensor and PhosphorPlate, so either category can
            // return them.
            images[1] = new SimulationImage()
            {
                Categories = new string[] { "DigitalSensor", "PhosphorPlate" },
                Gender = string.Empty,
                ImagePath = Path.Combine(simulationImagesPath, "FMX_01.png"),
                ToothNumbers = new int[] { 16, 17, 18 }
            };

            images[2] = new SimulationImage()
            {
                Categories = new string[] { "DigitalSensor", "PhosphorPlate" },
                Gender = string.Empty,
                ImagePath = Path.Combine(simulationImagesPath, "FMX_02.png"),
                ToothNumbers = new int[] { 14, 15, 16, 54, 55 }
            };

            images[3] = new SimulationImage()
            {
                Categories = new string[] { "DigitalSensor", "PhosphorPlate" },
                Gender = string.Empty,
                ImagePath = Path.Combine(simulationImagesPath, "FMX_03.png"),
                ToothNumbers = new int[] { 36, 37, 38 }
            };

            images[4] = new SimulationImage()
            {
                Categories = new string[] { "DigitalSensor", "PhosphorPlate" },
                Gender = string.Empty,
                ImagePath = Path.Combine(simulationImagesPath, "FMX_04.png"),
                ToothNumbers = new int[] { 34, 35, 36, 74, 75 }
            };

            images[5] = new SimulationImage()
            {
                Categories = new string[] { "DigitalSensor", "PhosphorPlate" },
                Gender = string.Empty,
                ImagePath = Path.Combine(simulationImagesPath, "FMX_05.png"),
                ToothNumbers = new int[] { 26, 27, 28 }
            };

            images[6] = new SimulationImage()
            {
                Categories = new string[] { "DigitalSensor", "PhosphorPlate" },
                Gender = string.Empty,
                ImagePath = Path.Combine(simulationImagesPath, "FMX_06.png"),
                ToothNumbers = new int[] { 24, 25, 26, 64, 65 }
            };


            images[7] = new SimulationImage()
            {
                Categories = new string[] { "DigitalSensor", "PhosphorPlate" },
                Gender = string.Empty,
                ImagePath = Path.Combine(simulationImagesPath, "FMX_07.png"),
                ToothNumbers = new int[] { 46, 47, 48 }
            };

            images[8] = new SimulationImage()
            {
                Categories = new string[] { "DigitalSensor", "PhosphorPlate" },
                Gender = string.Empty,
                ImagePath = Path.Combine(simulationImagesPath, "FMX_08.png"),
                ToothNumbers = new int[] { 44, 45, 46 }
            };

            images[9] = new SimulationImage()
            {
                Categories = new string[] { "DigitalSensor", "PhosphorPlate" },
                Gender = string.Empty,
                ImagePath = Path.Combine(simulationImagesPath, "FMX_09.png"),
                ToothNumbers = new int[] { 12, 13, 14, 52, 53, 54 }
            };

            images[10] = new SimulationImage()
            {
                Categories = new string[] { "DigitalSensor", "PhosphorPlate" },
                Gender = string.Empty,
                ImagePath = Path.Combine(simulationImagesPath, "FMX_10.png"),
                ToothNumbers = new int[] { 11, 21, 51, 61 }
            };

            images[11] = new SimulationImage()
            {
                Categories = new string[] { "DigitalSensor", "PhosphorPlate" },
                Gender = string.Empty,
                ImagePath = Path.Combine(simulationImagesPath, "FMX_11.png"),
                ToothNumbers = new int[] { 22, 23, 24, 62, 63, 64 }
            };

            images[12] = new SimulationImage()
            {
                Categories = new string[] { "DigitalSensor", "PhosphorPlate" },
                Gender = string.Empty,
                ImagePath = Path.Combine(simulationImagesPath, "FMX_12.png"),
                ToothNumbers = new int[] { 32, 33, 34, 72, 73, 74 }
            };

            images[13] = new SimulationImage()
            {
                Categories = new string[] { "DigitalSensor", "PhosphorPlate" },
                Gender = string.Empty,
                ImagePath = Path.Combine(simulationImagesPath, "FMX_13.png"),
                ToothNumbers = new int[] { 31, 41, 71, 81 }
            };

            images[14] = new SimulationImage()
            {
                Categories = new string[] { "DigitalSensor", "PhosphorPlate" },
                Gender = string.Empty,
                ImagePath = Path.Combine(simulationImagesPath, "FMX_14.png"),
                ToothNumbers = new int[] { 42, 43, 44, 82, 83, 84 }
            };

            images[15] = new SimulationImage()
            {
                Categories = new string[] { "DigitalSensor", "PhosphorPlate" },
                Gender = string.Empty,
                ImagePath = Path.Combine(simulationImagesPath, "FMX_15.png"),
                ToothNumbers = new int[] { 16, 17, 18, 46, 47, 48 }
            };

            // Entries 15 to 18 cover teeth from an upper and a lower range, so a request spanning
            // both prefers them. For request {16, 46}, FMX_15 and FMX_16 each match 2, but FMX_15
            // has 4 extra teeth against 8, so FMX_15 wins.
            images[16] = new SimulationImage()
            {
                Categories = new string[] { "DigitalSensor", "PhosphorPlate" },
                Gender = string.Empty,
                ImagePath = Path.Combine(simulationImagesPath, "FMX_16.png"),
                ToothNumbers = new int[] { 14, 15, 16, 44, 45, 46, 54, 55, 84, 85 }
            };

            images[17] = new SimulationImage()
            {
                Categories = new string[] { "DigitalSensor", "PhosphorPlate" },
                Gender = string.Empty,
                ImagePath = Path.Combine(simulationImagesPath, "FMX_17.png"),
                ToothNumbers = new int[] { 26, 27, 28, 36, 37, 38 }
            };

            images[18] = new SimulationImage()
            {
                Categories = new string[] { "DigitalSensor", "PhosphorPlate" },
                Gender = string.Empty,
                ImagePath = Path.Combine(simulationImagesPath, "FMX_18.png"),
                ToothNumbers = new int[] { 24, 25, 26, 34, 35, 36, 64, 65, 74, 75 }
            };


            // Entry 19 reuses FMX_01.png with no teeth listed. Because it has zero extra teeth, it
            // is the result for DigitalSensor or PhosphorPlate requests that name no tooth, or
            // whose teeth no entry shows.
            images[19] = new SimulationImage()
            {
                Categories = new string[] { "DigitalSensor", "PhosphorPlate" },
                Gender = string.Empty,
                ImagePath = Path.Combine(simulationImagesPath, "FMX_01.png"),
                ToothNumbers = new int[] { }
            };

            // Entries 20 to 29 are DigitalSensor only and reuse files from the set above with
            // different tooth lists, so one file can be reached through several entries.
            // FMX_13.png, for example, backs entries 13, 20, 21 and 23.
            images[20] = new SimulationImage()
            {
                Categories = new string[] { "DigitalSensor" },
                Gender = string.Empty,
                ImagePath = Path.Combine(simulationImagesPath, "FMX_13.png"),
                ToothNumbers = new int[] { 31, 32, 71, 72 }
            };

            images[21] = new SimulationImage()
            {
                Categories = new string[] { "DigitalSensor" },
                Gender = string.Empty,
                ImagePath = Path.Combine(simulationImagesPath, "FMX_13.png"),
                ToothNumbers = new int[] { 41, 42, 81, 82 }
            };

            images[22] = new SimulationImage()
            {
                Categories = new string[] { "DigitalSensor" },
                Gender = string.Empty,
                ImagePath = Path.Combine(simulationImagesPath, "FMX_10.png"),
                ToothNumbers = new int[] { 11, 12, 21, 22, 51, 52, 61, 62 }
            };

            images[23] = new SimulationImage()
            {
                Categories = new string[] { "DigitalSensor" },
                Gender = string.Empty,
                ImagePath = Path.Combine(simulationImagesPath, "FMX_13.png"),
                ToothNumbers = new int[] { 31, 32, 41, 42, 71, 72, 81, 82 }
            };

            images[24] = new SimulationImage()
            {
                Categories = new string[] { "DigitalSensor" },
                Gender = string.Empty,
                ImagePath = Path.Combine(simulationImagesPath, "FMX_09.png"),
                ToothNumbers = new int[] { 11, 12, 13, 51, 52, 53 }
            };

            images[25] = new SimulationImage()
            {
                Categories = new string[] { "DigitalSensor" },
                Gender = string.Empty,
                ImagePath = Path.Combine(simulationImagesPath, "FMX_11.png"),
                ToothNumbers = new int[] { 21, 22, 23, 61, 62, 63 }
            };

            images[26] = new SimulationImage()
            {
                Categories = new string[] { "DigitalSensor" },
                Gender = string.Empty,
                ImagePath = Path.Combine(simulationImagesPath, "FMX_12.png"),
                ToothNumbers = new int[] { 31, 32, 33, 71, 72, 73 }
            };

            images[27] = new SimulationImage()
            {
                Categories = new string[] { "DigitalSensor" },
                Gender = string.Empty,
                ImagePath = Path.Combine(simulationImagesPath, "FMX_14.png"),
                ToothNumbers = new int[] { 41, 42, 43, 81, 82, 83 }
            };


            // Each occlusal entry lists a whole upper or lower range. It wins only when a request
            // covers more of that range than any smaller entry, and its large tooth count makes it
            // lose ties in the second pass.
            images[28] = new SimulationImage()
            {
                Categories = new string[] { "DigitalSensor" },
                Gender = string.Empty,
                ImagePath = Path.Combine(simulationImagesPath, "OCCLUSAL_01.png"),
                ToothNumbers = new int[] { 11, 12, 13, 14, 15, 16, 17, 18, 21, 22, 23, 24, 25, 26, 27, 28, 51, 52, 53, 54, 55, 61, 62, 63, 64, 65 }
            };

            images[29] = new SimulationImage()
            {
                Categories = new string[] { "DigitalSensor" },
                Gender = string.Empty,
                ImagePath = Path.Combine(simulationImagesPath, "OCCLUSAL_02.png"),
                ToothNumbers = new int[] { 31, 32, 33, 34, 35, 36, 37, 38, 41, 42, 43, 44, 45, 46, 47, 48, 71, 72, 73, 74, 75, 81, 82, 83, 84, 85 }
            };


            // PAN_01 lists no teeth and PAN_02 lists back teeth. A Panoramic request naming any of
            // those teeth selects PAN_02, and one naming none of them selects PAN_01.
            images[30] = new SimulationImage()
            {
                Categories = new string[] { "Panoramic" },
                Gender = string.Empty,
                ImagePath = Path.Combine(simulationImagesPath, "PAN_01.png"),
                ToothNumbers = new int[] { }
            };

            images[31] = new SimulationImage()
            {
                Categories = new string[] { "Panoramic" },
                Gender = string.Empty,
                ImagePath = Path.Combine(simulationImagesPath, "PAN_02.png"),
                ToothNumbers = new int[] { 14, 15, 16, 17, 18, 24, 25, 26, 27, 28, 34, 35, 36, 37, 38, 44, 45, 46, 47, 48, 54, 55, 64, 65, 74, 75, 84, 85 }
            };


            // Six ThreeDeeModel entries share one model name, three as .png and three as .ply.
            // With no teeth listed they always tie, so a request in this category returns all six.
            images[32] = new SimulationImage()
            {
                Categories = new string[] { "ThreeDeeModel" },
                Gender = string.Empty,
                ImagePath = Path.Combine(simulationImagesPath, "MODEL_01.png"),
                ToothNumbers = new int[] { }
            };

            images[33] = new SimulationImage()
            {
                Categories = new string[] { "ThreeDeeModel" },
                Gender = string.Empty,
                ImagePath = Path.Combine(simulationImagesPath, "MODEL_01.png"),
                ToothNumbers = new int[] { }
            };

            images[34] = new SimulationImage()
            {
                Categories = new string[] { "ThreeDeeModel" },
                Gender = string.Empty,
                ImagePath = Path.Combine(simulationImagesPath, "MODEL_01.png"),
                ToothNumbers = new int[] { }
            };

            images[35] = new SimulationImage()
            {
                Categories = new string[] { "ThreeDeeModel" },
                Gender = string.Empty,
                ImagePath = Path.Combine(simulationImagesPath, "MODEL_01.ply"),
                ToothNumbers = new int[] { }
            };

            images[36] = new SimulationImage()
            {
                Categories = new string[] { "ThreeDeeModel" },
                Gender = string.Empty,
                ImagePath = Path.Combine(simulationImagesPath, "MODEL_01.ply"),
                ToothNumbers = new int[] { }
            };

            images[37] = new SimulationImage()
            {
                Categories = new string[] { "ThreeDeeModel" },
                Gender = string.Empty,
                ImagePath = Path.Combine(simulationImagesPath, "MODEL_01.ply"),
                ToothNumbers = new int[] { }
            };

            // The two ThreeDeeVolume entries differ only in file extension, .png and .dcm, and
            // likewise tie under any tooth narrowing.
            images[38] = new SimulationImage()
            {
                Categories = new string[] { "ThreeDeeVolume" },
                Gender = string.Empty,
                ImagePath = Path.Combine(simulationImagesPath, "VOLUME_01.png"),
                ToothNumbers = new int[] { }
            };


            images[39] = new SimulationImage()
            {
                Categories = new string[] { "ThreeDeeVolume" },
                Gender = string.Empty,
                ImagePath = Path.Combine(simulationImagesPath, "VOLUME_01.dcm"),
                ToothNumbers = new int[] { }
            };

            SimulationImages = images;
        }
    }
}
