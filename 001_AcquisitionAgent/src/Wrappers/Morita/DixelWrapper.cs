/*
 * Drives the AxDixeld control held by a DixelForm. Every public method except RetrieveImage first
 * checks Program.MainForm.InvokeRequired. When it is true, the method runs itself again on the
 * main form's thread through Invoke, so the control is only created and called on that thread. A
 * capture runs OpenDriver, then ActivateDriver, then polls IsImageReady until the ImageExist event
 * has fired, then calls StoreImage, RetrieveImage and CloseDriver.
 */
using Agent.Common.Models;
using AxDIXELDLib;
using SixLabors.ImageSharp;
using System;
using System.IO;

namespace Acquisition_Agent.Wrappers.Morita
{
    public class DixelWrapper
    {
        /// <summary>
        /// Named integer codes. The methods below return the control's int results unchanged, and
        /// return -1, which is outside this set, when no driver is open.
        /// </summary>
        public const int DxD_OK = 0;
        public const int DxD_Error = 1;
        public const int DxD_ALREADYOPENED = 3;
        public const int DxD_NOTOPEN = 4;
        public const int DxD_NOTDONE = 5;
        public const int DxD_INVALIDCALL = 6;
        public const int DxD_NOIMAGE = 7;
        public const int DxD_INVALIDFORMAT = 8;

        /// <summary>
        /// A single fixed temp file, so each StoreImage overwrites the previous image until
        /// RetrieveImage deletes it.
        /// </summary>
        private readonly string _imagePath = Path.Combine(Path.GetTempPath(), "MoritaImage.bmp");

        private DixelForm? _dixel;
        private string? _image;

        public int OpenDriver()
        {
            if (Program.MainForm.InvokeRequired)
            {
                return (int)Program.MainForm.Invoke(new Func<int>(OpenDriver));
            }

            // Reopening first tears down the previous form and clears any pending image.
            if (_dixel != null)
            {
                CloseDriver();
            }

            _dixel = new DixelForm();
            _dixel.axDixeld.ImageExist += AxDixeld_ImageExist;
            return _dixel.axDixeld.OpenDriver(2, Path.GetTempPath());
        }

        public int ActivateDriver()
        {
            if (Program.MainForm.InvokeRequired)
            {
                return (int)Program.MainForm.Invoke(new Func<int>(ActivateDriver));
            }

            return _dixel == null ? -1 : _dixel.axDixeld.Dormant(false);
        }

        public int StoreImage()
        {
            if (Program.MainForm.InvokeRequired)
            {
                return (int)Program.MainForm.Invoke(new Func<int>(StoreImage));
            }

            return _dixel == null ? -1 : _dixel.axDixeld.StoreImage(_imagePath);
        }

        /// <summary>
        /// Not marshaled. It reads the file that StoreImage wrote and then deletes it, so a second
        /// call without another StoreImage throws on the missing file.
        /// </summary>
        public Image RetrieveImage()
        {
            var image = Image.Load(_imagePath);
            File.Delete(_imagePath);
            return image;
        }

        public int CloseDriver()
        {
            if (Program.MainForm.InvokeRequired)
            {
                return (int)Program.MainForm.Invoke(new Func<int>(CloseDriver));
            }

            // Assumes an open driver. The event is unhooked before disposal, and _image is reset
            // so IsImageReady reads false afterwards.
            var result = _dixel!.axDixeld.CloseDriver();
            _dixel.axDixeld.ImageExist -= AxDixeld_ImageExist;
            _dixel.axDixeld.Dispose();
            _dixel.Dispose();
            _dixel = null;
            _image = null;
            return result;
        }

        public void DixelDialogue()
        {
            if (Program.MainForm.InvokeRequired)
            {
                Program.MainForm.Invoke(new Action(DixelDialogue));
                return;
            }

            _dixel?.axDixeld!.DixelDialog();
        }

        public int DiscardImage()
        {
            if (Program.MainForm.InvokeRequired)
            {
                return (int)Program.MainForm.Invoke(new Func<int>(DiscardImage));
            }

            return _dixel!.axDixeld.DiscardImage();
        }

        public bool IsImageReady()
        {
            if (Program.MainForm.InvokeRequired)
            {
                return (bool)Program.MainForm.Invoke(new Func<bool>(IsImageReady));
            }

            // Only CloseDriver resets _image; DiscardImage leaves it set.
            return _image != null;
        }

        private void AxDixeld_ImageExist(object sender, _DDixeldEvents_ImageExistEvent e)
        {
            _image = e.hostName;
        }

        public DeviceAttributes? GetDeviceAttributes()
        {
            if (Program.MainForm.InvokeRequired)
            {
                return (DeviceAttributes)Program.MainForm.Invoke(new Func<DeviceAttributes?>(GetDeviceAttributes));
            }

            return new()
            {
                PixelSpacing = _dixel!.axDixeld.GetPixelSize() & 0xffff,
            };
        }
    }
}
