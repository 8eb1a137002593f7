// Stand-in helper programs the agent starts (see DeviceTools.csproj); the file name started picks
// the role. Each behaves like its device with one working unit and writes the files the agent
// waits for, with synthetic gradient images:
//   TwainNative.exe Enumerate | <B|N><S|M><source>: lists TWAIN_SOURCES (';'-separated, default one
//     source) in %TEMP%\TwainSources.txt; acquires one (S) or two (M) DIBs as %TEMP%\TwainNative00n.dat,
//     exit code 1 when done, 2 for an unknown source.
//   MAS2W.EXE / AXAM.EXE (SoPix sensors), MAP2W.EXE (PsPix plates) /image_path <dir> | /close:
//     an image (.bmp, 16-bit .png, .nfo) two seconds after start (plates: every five seconds), until
//     started again with /close.
//   FilterInstaller.exe -i | -r: registers or removes the still-pin filter (StillPinFilter.installed).
//   VistaScanConfig.exe /vistascaneasy: VistaEasy with one scanner (none with VISTASCAN_DEVICES=0);
//     writes running.dat, runs the job file the agent writes: one image, then the job ends.
//   CarestreamRvg.exe acquire <IO|CS7600> <dir> <patient id> | process <dcm> <png>: writes one DICOM
//     image after two seconds, or the processed PNG.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Acquisition_Agent.StandIns;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace DeviceTools
{
    internal static class Program
    {
        private static readonly string Temp = Path.GetTempPath();

        private static int Main(string[] args)
        {
            var role = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location).ToUpperInvariant();
            switch (role)
            {
                case "TWAINNATIVE": return Twain(args);
                case "MAS2W": case "AXAM": case "MAP2W": return Sopro(role, args);
                case "FILTERINSTALLER": return FilterInstaller(args);
                case "VISTASCANCONFIG": return VistaEasy();
                case "CARESTREAMRVG": return Carestream(args);
                default:
                    Console.Error.WriteLine($"Unknown role {role}.");
                    return 2;
            }
        }

        private static void WriteAtomically(string path, byte[] data)
        {
            var temporary = Path.Combine(Path.GetDirectoryName(path), "~" + Path.GetFileName(path));
            File.WriteAllBytes(temporary, data);
            File.Delete(path);
            File.Move(temporary, path);
        }

        /// <summary>Waits up to ten minutes for the condition, checking every 100 ms.</summary>
        private static bool WaitFor(Func<bool> condition)
        {
            for (var i = 0; i < 6000; i++, Thread.Sleep(100))
                if (condition()) return true;
            return false;
        }

        private static int Twain(string[] args)
        {
            var sources = (Environment.GetEnvironmentVariable("TWAIN_SOURCES") ?? "Stand-in TWAIN Scanner").Split(';');
            var command = string.Join(" ", args);
            if (command == "Enumerate")
            {
                File.WriteAllLines(Path.Combine(Temp, "TwainSources.txt"), sources);
                return 0;
            }
            if (command.Length < 3 || !sources.Contains(command.Substring(2))) return 2;

            const int width = 1000, height = 1400, firstRow = 1064;
            for (var i = 1; i <= (command[1] == 'S' ? 1 : 2); i++)
            {
                Thread.Sleep(2000);
                var dib = StandIn.Dib8(width, height);
                // A buffered transfer hands the rows over top-down.
                var row = new byte[width];
                for (var y = 0; command[0] == 'B' && y < height / 2; y++)
                {
                    int top = firstRow + y * width, bottom = firstRow + (height - 1 - y) * width;
                    Buffer.BlockCopy(dib, top, row, 0, width);
                    Buffer.BlockCopy(dib, bottom, dib, top, width);
                    Buffer.BlockCopy(row, 0, dib, bottom, width);
                }
                WriteAtomically(Path.Combine(Temp, $"TwainNative{i:000}.dat"), dib);
            }
            return 1;
        }

        private static int Sopro(string role, string[] args)
        {
            var close = Path.Combine(Temp, role + ".close");
            if (args.Contains("/close"))
            {
                File.WriteAllText(close, string.Empty);
                return 0;
            }

            File.Delete(close);
            var folder = args[Array.IndexOf(args, "/image_path") + 1];
            var plates = role == "MAP2W" ? 10 : 1;
            var next = DateTime.Now.AddSeconds(2);
            WaitFor(() =>
            {
                if (plates > 0 && DateTime.Now >= next)
                {
                    plates--;
                    next = DateTime.Now.AddSeconds(5);
                    var name = Path.Combine(folder, $"{role}_{DateTime.Now:HHmmssfff}");
                    using (var image = StandIn.Image8(1000, 1400)) image.SaveAsBmp(name + ".bmp");
                    using (var image = Image.LoadPixelData<L16>(StandIn.Gradient16(1000, 1400), 1000, 1400)) image.SaveAsPng(name + "_16.png");
                    WriteAtomically(name + ".nfo", Encoding.ASCII.GetBytes(
                        $"[SENSOR]\r\nSerial=SP-{role}-2231\r\nSize=2\r\nType={role}\r\n[ACQUISITION]\r\nResolution=HR\r\n" +
                        $"PixelWidth={(role == "MAP2W" ? 30 : 18.5)}\r\nFile8={name}.bmp\r\nFile16={name}_16.png\r\n"));
                }
                return File.Exists(close);
            });
            File.Delete(close);
            return 0;
        }

        private static int FilterInstaller(string[] args)
        {
            var marker = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StillPinFilter.installed");
            if (args.Contains("-i")) File.WriteAllText(marker, string.Empty);
            else if (args.Contains("-r")) File.Delete(marker);
            else return 2;
            return 0;
        }

        private static int VistaEasy()
        {
            var root = Directory.CreateDirectory(Path.Combine(Temp, "VistaEasy")).FullName;
            var jobs = Directory.CreateDirectory(Path.Combine(root, "Jobs")).FullName;
            var modes = Path.Combine(root, "ModeList.ini");
            File.WriteAllText(modes, "[Intraoral]\r\nModeFlags=1\r\n");
            var scanner = StandIn.Devices("VISTASCAN") > 0;
            var running = Path.Combine(jobs, "running.dat");
            WriteAtomically(running, Encoding.ASCII.GetBytes(
                $"[GeneralInfo]\r\nAvailableDevices={(scanner ? "VSCAN" : "")}\r\nRegisteredDevices={(scanner ? "VS0001" : "")}\r\n[VS0001]\r\nDeviceType=VSCAN\r\nModeListFileName={modes}\r\n"));

            var job = Path.Combine(jobs, "VSJob00001.ini");
            if (!WaitFor(() => File.Exists(job)))
            {
                File.Delete(running);
                return 0;
            }
            Thread.Sleep(250);
            var statusFile = File.ReadAllLines(job).Select(line => line.Split(new[] { '=' }, 2))
                .Where(pair => pair.Length == 2 && pair[0].Trim() == "StatusFile").Select(pair => pair[1].Trim()).FirstOrDefault() ?? "Status.dat";
            File.Delete(job);

            Thread.Sleep(2000);
            var image = Path.Combine(root, $"IMG{DateTime.Now:HHmmssfff}.png");
            using (var png = StandIn.Image8(776, 1024)) png.SaveAsPng(image);
            File.WriteAllText(Path.ChangeExtension(image, "dat"), "[imageinfo]\r\nDeviceType=VSCAN\r\nPixelsize=40\r\nScannerSerial=VS-0041723\r\n");
            WriteAtomically(Path.Combine(jobs, statusFile), Encoding.ASCII.GetBytes($"[0]\r\nEventID=2\r\nImageFilePath={image}\r\n[1]\r\nEventID=5\r\n"));
            // VistaEasy ends with the job, so its running.dat goes.
            File.Delete(running);
            return 0;
        }

        private static int Carestream(string[] args)
        {
            const int width = 1000, height = 1400;
            if (args[0] == "process")
            {
                using (var image = StandIn.Image8(width, height)) image.SaveAsPng(args[2]);
                return 0;
            }

            Thread.Sleep(2000);
            var plate = args[1] == "CS7600";
            StandIn.WriteDicom(Path.Combine(args[2], "I0001.dcm"), width, height, StandIn.Gradient16(width, height),
                plate ? "CR" : "IO", plate ? "CS 7600" : "RVG 6200", plate ? 0.03 : 0.0185, args.ElementAtOrDefault(3) ?? string.Empty);
            return 0;
        }
    }
}
