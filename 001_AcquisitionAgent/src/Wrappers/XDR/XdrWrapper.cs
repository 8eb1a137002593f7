/*
 * Wraps the sensor SDK so that every call and callback runs on the main form's UI thread,
 * marshalling through Invoke when needed. Initialize must run first: it creates the sensor on the
 * form's handle and subscribes to status and raw-image events, and the other sensor calls depend
 * on that object. Status events are queued and handed out one at a time through LastEvent. Raw
 * images are converted into a grayscale ImageSharp image, and the serial number and pixel size are
 * saved alongside it. Dispose releases the sensor and does nothing if Initialize never ran.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using XdrSensorNET4;

namespace Acquisition_Agent.Wrappers.XDR
{
    public class XdrWrapper : IDisposable
    {
        /// <summary>
        /// Filled by the status handler on the UI thread and drained by LastEvent.
        /// </summary>
        private readonly Queue<XdrStatusEventArgs> _eventQueue = new Queue<XdrStatusEventArgs>();
        private XdrSensor _xdrSensor;

        /// <summary>
        /// Reading this property removes the event it returns, so each event is seen once; it
        /// returns null when no event is waiting.
        /// </summary>
        public XdrStatusEventArgs LastEvent
        {
            get
            {
                if (_eventQueue.Count > 0)
                {
                    return _eventQueue.Dequeue();
                }
                else
                {
                    return null;
                }
            }
        }

        public SixLabors.ImageSharp.Image LastImage { get; private set; }

        public string LastSerial { get; private set; }

        public double LastPixelSize { get; private set; }

        public void Initialize()
        {
            if (Program.MainForm.InvokeRequired)
            {
                Program.MainForm.Invoke((Action)Initialize);
                return;
            }

            // This call must be done from the main application thread because it registers a handle in order to send Windows messages.
            _xdrSensor = new XdrSensor(Program.MainForm.Handle);

            // Now register event handlers.
            _xdrSensor.OnNewStatusEvent += _xdrSensor_OnNewStatusEvent;
            _xdrSensor.OnNewRawImageEvent += _xdrSensor_OnNewRawImageEvent;
        }

        public void ActivateSensors()
        {
            if (Program.MainForm.InvokeRequired)
            {
                Program.MainForm.Invoke((Action)ActivateSensors);
                return;
            }

            _xdrSensor.ActivateSensors();
        }

        public void DeactivateSensors()
        {
            if (Program.MainForm.InvokeRequired)
            {
                Program.MainForm.Invoke((Action)DeactivateSensors);
                return;
            }

            _xdrSensor.DeactivateSensors();
        }

        public void ShowSettingsDialog()
        {
            if (Program.MainForm.InvokeRequired)
            {
                Program.MainForm.Invoke((Action)ShowSettingsDialog);
                return;
            }

            _xdrSensor.ShowSettingsDialog();
        }

        private void _xdrSensor_OnNewStatusEvent(object sender, XdrStatusEventArgs e)
        {
            if (Program.MainForm.InvokeRequired)
            {
                Program.MainForm.Invoke(new Action<object, XdrStatusEventArgs>(_xdrSensor_OnNewStatusEvent), sender, e);
                return;
            }

            _eventQueue.Enqueue(e);
        }

        private void _xdrSensor_OnNewRawImageEvent(object sender, XdrRawImageEventArgs e)
        {
            if (Program.MainForm.InvokeRequired)
            {
                Program.MainForm.Invoke(new Action<object, XdrRawImageEventArgs>(_xdrSensor_OnNewRawImageEvent), sender, e);
                return;
            }

            // XdrAnalysis builds an 8-bit pixel buffer from the raw data, and the Bitmap wraps
            // that pointer with a stride equal to the width, at one byte per pixel.
            XdrAnalysis xdrAnalysis = new XdrAnalysis(e.Data, e.Ydim, e.Xdim);
            IntPtr bitmapPtr = xdrAnalysis.CreateBitmap();

            using (var bmp = new Bitmap(xdrAnalysis.Width, xdrAnalysis.Height, xdrAnalysis.Width, PixelFormat.Format8bppIndexed, bitmapPtr))
            {
                // Bitmap.Palette returns a copy, so the entries are edited on that copy and
                // assigned back; entry i becomes gray level i for all 256 indexes.
                var bmppalette = bmp.Palette;
                for (int i = 0; i <= 255; i++)
                {
                    bmppalette.Entries[i] = Color.FromArgb(i, i, i);
                }
                bmp.Palette = bmppalette;
                
                using (MemoryStream ms = new MemoryStream())
                {
                    // Saving to BMP and loading through ImageSharp gives LastImage its own pixel
                    // data, independent of the native buffer behind bitmapPtr.
                    bmp.Save(ms, ImageFormat.Bmp);
                    ms.Position = 0;
                    LastImage = SixLabors.ImageSharp.Image.Load(ms);
                }
            }

            // Serial and pixel size are overwritten with each image, so they describe the same
            // frame as LastImage.
            LastSerial = e.SerialNumber;
            LastPixelSize = e.PixelSizeMicrons;
        }

        public void Dispose()
        {
            if (Program.MainForm.InvokeRequired)
            {
                Program.MainForm.Invoke((Action)Dispose);
                return;
            }

            _xdrSensor?.Dispose();
        }
    }
}
