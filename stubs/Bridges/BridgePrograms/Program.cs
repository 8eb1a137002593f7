// Stand-ins for the imaging programs the software bridges start (see BridgePrograms.csproj); the name started picks the
// program. Each keeps its data in data/<program>/ beside itself, appends how it was started to data/<program>/calls.txt
// and, two seconds after it is opened on a patient, takes one synthetic image, volume or model where the agent looks:
//   Dexis.exe @<patient file>: a TIFF (tag 1797 = PN=<id>, 1810 = tooth mask) in data/Dexis/Images/<id> and a CT volume
//     folder in data/Dexis/Volumes/<id>, then exits.
//   SIDEXIS4.exe: one running copy serves the SLIDA mailbox data/SIDEXIS4/siomin.sdx, noting each record; each X record
//     gets an image (a folder of CT slices for ThreeDeeVolume) and an I record in AcquisitionAgent.sdx there; exits after
//     20 s idle.
//   CSImaging.exe -P<folder> -I<id> ...: runs (20 s at most) until a later start with -A<category> asks for an image (an
//     RAImage file with teeth 11,12, or a VOL_ folder of CT slices), writes it in the patient folder and exits; a later
//     -O<file> opens a file.
//   AIS.exe -patientid <id> ...: a CT volume folder in data/AIS/<id>/<image id>.
//   OneRun.exe <dir>/Patient.ini: <dir>/Initialized, the volume in <dir>/Dicom/<id>, then <dir>/Acquired.
//   vixwin.exe -I <id> -N <first^last>: a CT volume folder in data/vixwin/<id>.
//   PreXion3DViewer.exe ... -pid <id>: reads the newest request in data/PreXion3DViewer/Shared and writes a JPEG in
//     data/PreXion3DViewer/Output/<id>/Thumbnail.
//   VTEzBridge32.exe /in:<request> /out:<response>: EzBridge requests on its image store data/VTEzBridge32/<chart>;
//     /run:<chart> opens the patient (an image two seconds later).
//   DentalLauncher.exe --order <xml> ...: upper and lower jaw STL files and <order>.hasscan beside the order; --exit.
//   DentalViewer.exe <file>; chrome.exe <url> loads the page and stays open while it answers (ending it closes the
//     browser); MeditLink.exe meditlink://patient?code=<id>&... scans: posts a case to the Medit cloud stand-in at
//     BRIDGE_CLOUD_URL (default http://127.0.0.1:18500).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml.Linq;
using Acquisition_Agent.StandIns;
using SixLabors.ImageSharp;

namespace BridgePrograms
{
    internal static class Program
    {
        private static readonly string Role = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
        private static readonly string Data = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "data", Role);

        private static int Main(string[] args)
        {
            Directory.CreateDirectory(Data);
            Log(string.Join(" ", args));
            switch (Role.ToUpperInvariant())
            {
                case "DEXIS": return Dexis(args);
                case "SIDEXIS4": return Sidexis();
                case "CSIMAGING": return CsImaging(args);
                case "AIS": return Volume(Arg(args, "-patientid"));
                case "VIXWIN": return Volume(Arg(args, "-I"));
                case "ONERUN": return OneRun(args);
                case "PREXION3DVIEWER": return PreXion(args);
                case "VTEZBRIDGE32": return EzBridge(args);
                case "DENTALLAUNCHER": return DentalLauncher(args);
                case "DENTALVIEWER": return 0;
                case "CHROME": return Chrome(args);
                case "MEDITLINK": return MeditLink(args);
                default:
                    Console.Error.WriteLine($"Unknown role {Role}.");
                    return 2;
            }
        }

        private static void Log(string line) => File.AppendAllText(Path.Combine(Data, "calls.txt"), $"{DateTime.Now:s} {line}\n");

        private static string Arg(string[] args, string name)
        {
            var i = Array.IndexOf(args, name);
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : "";
        }

        private static string Option(string[] args, string prefix) =>
            args.FirstOrDefault(a => a.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))?.Substring(prefix.Length);

        /// <summary>The user takes the image.</summary>
        private static void Exposure() => Thread.Sleep(2000);

        private static string Stamp => DateTime.Now.Ticks.ToString();

        /// <summary>A CT volume folder, written beside its parent and moved in whole.</summary>
        private static void WriteVolume(string folder, string patientId)
        {
            var temporary = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(folder)), "~" + Guid.NewGuid().ToString("N"));
            StandIn.WriteVolume(temporary, "CT", patientId, patientId);
            Directory.CreateDirectory(Path.GetDirectoryName(folder));
            Directory.Move(temporary, folder);
        }

        private static int Volume(string patientId)
        {
            Exposure();
            WriteVolume(Path.Combine(Data, patientId, Stamp), patientId);
            return 0;
        }

        private static bool Running(string pidFile)
        {
            try
            {
                return !Process.GetProcessById(int.Parse(File.ReadAllText(pidFile))).HasExited;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static int Dexis(string[] args)
        {
            var patient = File.ReadAllLines(args[0].TrimStart('@')).Select(l => l.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p.Last());
            var id = patient["PN"];
            Exposure();
            var folder = Directory.CreateDirectory(Path.Combine(Data, "Images", id)).FullName;
            Thread.Sleep(500);
            WriteTiff(Path.Combine(folder, Stamp + ".tiff"), 1000, 1400, StandIn.Gradient8(1000, 1400), "PN=" + id, 3 << 7);
            WriteVolume(Path.Combine(Data, "Volumes", id, Stamp), id);
            return 0;
        }

        /// <summary>An uncompressed 8-bit grey TIFF with DEXIS's patient (1797) and tooth mask (1810) tags.</summary>
        private static void WriteTiff(string path, int width, int height, byte[] pixels, string patient, int toothMask)
        {
            var text = Encoding.ASCII.GetBytes(patient + "\0");
            var tags = new[,] { { 256, 4, 1, width }, { 257, 4, 1, height }, { 258, 3, 1, 8 }, { 259, 3, 1, 1 }, { 262, 3, 1, 1 },
                { 273, 4, 1, 146 + text.Length }, { 277, 3, 1, 1 }, { 278, 4, 1, height }, { 279, 4, 1, width * height },
                { 1797, 2, text.Length, 146 }, { 1810, 4, 1, toothMask } };
            var tiff = new MemoryStream();
            var writer = new BinaryWriter(tiff);
            writer.Write(new byte[] { 0x49, 0x49, 42, 0, 8, 0, 0, 0, 11, 0 });
            for (var i = 0; i < 11; i++)
            {
                writer.Write((ushort)tags[i, 0]); writer.Write((ushort)tags[i, 1]); writer.Write(tags[i, 2]); writer.Write(tags[i, 3]);
            }
            writer.Write(0);
            writer.Write(text);
            writer.Write(pixels);
            File.WriteAllBytes(path, tiff.ToArray());
        }

        private static int Sidexis()
        {
            var pidFile = Path.Combine(Data, "SIDEXIS4.pid");
            if (Running(pidFile))
                return 0;
            File.WriteAllText(pidFile, Process.GetCurrentProcess().Id.ToString());
            var image = 0;
            for (var idle = DateTime.Now; DateTime.Now - idle < TimeSpan.FromSeconds(20); Thread.Sleep(100))
            {
                // Each record (N a patient, A selects the patient, X an exposure) is noted in calls.txt.
                // X: last name, first name, birth date, card id, category, teeth.
                foreach (var x in ReadRecords(Path.Combine(Data, "siomin.sdx")))
                {
                    Log(string.Join(" ", x.Take(5)));
                    if (x[0] != "X")
                        continue;
                    Exposure();
                    var name = $"{++image}_{Stamp}";
                    if (x[5] == "ThreeDeeVolume")
                        StandIn.WriteVolume(Path.Combine(Data, name), "CT", x[4], x[1]);
                    else
                        using (var picture = StandIn.Image8(1000, 1400))
                            picture.SaveAsPng(Path.Combine(Data, name += ".png"));
                    var tooth = x[6].Split(' ').FirstOrDefault(t => t != "");
                    WriteRecord(Path.Combine(Data, "AcquisitionAgent.sdx"), 'I', x[1], x[2], x[3], x[4], image.ToString(),
                        (tooth == null ? "--" : int.Parse(tooth).ToString("00")) + " " + x[5], name);
                    idle = DateTime.Now;
                }
            }
            File.Delete(pidFile);
            return 0;
        }

        /// <summary>Takes the records out of a SLIDA mailbox: type letter first, then the fields.</summary>
        private static List<string[]> ReadRecords(string mailbox)
        {
            var records = new List<string[]>();
            if (!File.Exists(mailbox))
                return records;
            byte[] data;
            using (var stream = new FileStream(mailbox, FileMode.Open, FileAccess.ReadWrite))
            {
                data = new byte[stream.Length];
                stream.Read(data, 0, data.Length);
                stream.SetLength(0);
            }
            for (int at = 0, length; at + 6 <= data.Length; at += length)
            {
                length = data[at] | data[at + 1] << 8;
                records.Add(((char)data[at + 2] + "\0" + Encoding.Default.GetString(data, at + 3, length - 6)).Split('\0'));
                Log("SLIDA " + string.Join("|", records.Last()));
            }
            return records;
        }

        private static void WriteRecord(string mailbox, char type, params string[] fields)
        {
            var body = Encoding.Default.GetBytes(type + string.Join("\0", fields) + "\0\r\n");
            var record = new[] { (byte)(body.Length + 2), (byte)((body.Length + 2) >> 8) }.Concat(body).ToArray();
            using (var stream = new FileStream(mailbox, FileMode.Append, FileAccess.Write))
                stream.Write(record, 0, record.Length);
        }

        private static int CsImaging(string[] args)
        {
            var commands = Path.Combine(Data, "commands.txt");
            var folder = Option(args, "-P");
            if (folder == null)
            {
                File.AppendAllText(commands, $"{Stamp} {string.Join(" ", args)}\n");
                return 0;
            }
            var since = DateTime.Now.AddSeconds(-3).Ticks;
            for (int done = 0, idle = 0; idle < 200; idle++, Thread.Sleep(100))
            {
                var lines = File.Exists(commands) ? File.ReadAllLines(commands) : new string[0];
                for (; done < lines.Length; done++)
                {
                    var command = lines[done].Split(new[] { ' ' }, 2);
                    if (long.Parse(command[0]) < since || !command[1].StartsWith("-A"))
                        continue;
                    Exposure();
                    if (command[1] == "-AThreeDeeVolume")
                        WriteVolume(Path.Combine(folder, "VOL_" + Stamp), Option(args, "-I"));
                    else
                        WriteRaImage(Path.Combine(folder, Stamp + ".rai"));
                    return 0;
                }
            }
            return 0;
        }

        /// <summary>The RAImage stand-in's file: "RAI1", image type, 64 bytes of teeth, a packed DIB.</summary>
        private static void WriteRaImage(string path)
        {
            var header = new byte[72];
            Encoding.ASCII.GetBytes("RAI1").CopyTo(header, 0);
            Encoding.ASCII.GetBytes("11,12").CopyTo(header, 8);
            File.WriteAllBytes(path, header.Concat(StandIn.Dib8(1000, 1400)).ToArray());
        }

        private static int OneRun(string[] args)
        {
            var folder = Path.GetDirectoryName(args[0]);
            var id = File.ReadAllLines(args[0]).First(l => l.StartsWith("PatientID=")).Substring(10);
            File.WriteAllText(Path.Combine(folder, "Initialized"), "");
            Exposure();
            WriteVolume(Path.Combine(folder, "Dicom", id, Stamp), id);
            File.WriteAllText(Path.Combine(folder, "Acquired"), "");
            return 0;
        }

        private static int PreXion(string[] args)
        {
            var id = Arg(args, "-pid");
            var request = new DirectoryInfo(Directory.CreateDirectory(Path.Combine(Data, "Shared")).FullName).GetFiles("*.req").OrderBy(f => f.LastWriteTime).LastOrDefault();
            Log("request " + (request == null ? "none" : File.ReadAllText(request.FullName)));
            Exposure();
            var folder = Directory.CreateDirectory(Path.Combine(Data, "Output", id, "Thumbnail")).FullName;
            using (var image = StandIn.ColorImage(800, 600))
                image.SaveAsJpeg(Path.Combine(folder, Stamp + ".jpeg"));
            return 0;
        }

        private static int EzBridge(string[] args)
        {
            if (Option(args, "/run:") is string chart)
            {
                File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(Data, chart)).FullName, "pending"), DateTime.Now.AddSeconds(2).Ticks.ToString());
                return 0;
            }
            var request = XElement.Load(Option(args, "/in:")).Elements().First();
            var item = request.Elements().First();
            var store = Path.Combine(Data, (string)item.Attribute("ChartNo") ?? "");
            var (value, text) = (0, "Success");
            var response = new List<XElement>();
            switch (request.Name.LocalName)
            {
                case "CreatePatient":
                    if (File.Exists(Path.Combine(store, "patient.xml")))
                        (value, text) = (-100029, "The patient already exists.");
                    else
                        item.Save(Path.Combine(Directory.CreateDirectory(store).FullName, "patient.xml"));
                    break;
                case "SearchImage":
                    var pending = Path.Combine(store, "pending");
                    if (File.Exists(pending) && long.Parse(File.ReadAllText(pending)) <= DateTime.Now.Ticks)
                    {
                        File.Delete(pending);
                        using (var image = StandIn.Image8(1000, 1400))
                            image.SaveAsPng(Path.Combine(store, $"{Path.GetFileName(store)}_{Stamp}.png"));
                    }
                    foreach (var file in Directory.Exists(store) ? Directory.GetFiles(store, "*.png") : new string[0])
                        response.Add(new XElement("Image", new XAttribute("ImgFileName", Path.GetFileName(file)), new XAttribute("Modality", "IO"),
                            new XAttribute("AcqDateTime", File.GetLastWriteTime(file).ToString("s")), new XAttribute("AcqMode", "11")));
                    break;
                default:
                    var source = Directory.GetFiles(Data, (string)item.Attribute("ImgFileName"), SearchOption.AllDirectories).FirstOrDefault();
                    if (source == null)
                    {
                        (value, text) = (-1, "The image was not found.");
                        break;
                    }
                    var target = Path.Combine((string)item.Attribute("OutputPath"), Path.GetFileName(source));
                    File.Copy(source, target, true);
                    response.Add(new XElement("Result", new XAttribute(request.Name.LocalName == "DownloadImage" ? "ImgFileName" : "ThmFileName", target)));
                    break;
            }
            new XElement("Response", new XElement("Return", new XAttribute("Value", value), new XAttribute("Text", text)), response).Save(Option(args, "/out:"));
            return 0;
        }

        private static int DentalLauncher(string[] args)
        {
            var order = Arg(args, "--order");
            if (order == "")
                return 0;
            var name = (string)XElement.Load(order).Element("CustomName");
            Exposure();
            foreach (var jaw in new[] { "UpperJaw", "LowerJaw" })
                File.WriteAllText(Path.Combine(Path.GetDirectoryName(order), $"{name}_{jaw}.stl"), Stl(jaw));
            File.WriteAllText(Path.ChangeExtension(order, ".hasscan"), "");
            return 0;
        }

        /// <summary>An ASCII STL tetrahedron.</summary>
        public static string Stl(string name)
        {
            var v = new[] { "0 0 0", "10 0 0", "0 10 0", "0 0 10" };
            var faces = new[] { new[] { 0, 2, 1 }, new[] { 0, 1, 3 }, new[] { 0, 3, 2 }, new[] { 1, 2, 3 } };
            return $"solid {name}\n" + string.Concat(faces.Select(f => " facet normal 0 0 0\n  outer loop\n" +
                string.Concat(f.Select(i => $"   vertex {v[i]}\n")) + "  endloop\n endfacet\n")) + $"endsolid {name}\n";
        }

        /// <summary>The browser on the agent's Offline server (its certificate is self-signed): open while the page answers.</summary>
        private static int Chrome(string[] args)
        {
            using (var client = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (request, certificate, chain, errors) => true }))
            {
                Log($"{(int)client.GetAsync(args[0]).Result.StatusCode} {args[0]}");
                try
                {
                    // HEAD asks whether the page still answers without loading it again: a DS Core or Shadewave page
                    // takes a scan each time it is loaded.
                    for (; ; )
                    {
                        Thread.Sleep(5000);
                        client.SendAsync(new HttpRequestMessage(HttpMethod.Head, args[0])).Result.Dispose();
                    }
                }
                catch (AggregateException)
                {
                    return 0;
                }
            }
        }

        private static int MeditLink(string[] args)
        {
            var patient = HttpUtility.ParseQueryString(new Uri(args[0]).Query);
            Exposure();
            var cloud = Environment.GetEnvironmentVariable("BRIDGE_CLOUD_URL") ?? "http://127.0.0.1:18500";
            using (var client = new HttpClient())
                client.PostAsync($"{cloud}/medit/_scan?code={Uri.EscapeDataString(patient["code"])}&name={Uri.EscapeDataString(patient["firstName"] + " " + patient["lastName"])}", null).Result.EnsureSuccessStatusCode();
            return 0;
        }
    }
}
