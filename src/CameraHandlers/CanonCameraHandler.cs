/*
 * Drives one Canon camera through a shared CameraDeviceManager held by a single lazily created
 * instance. Connect builds the manager, starts the EDSDK and picks a device. The setting,
 * live-view, focus and capture methods then act on the manager's SelectedCameraDevice, so they
 * need a successful Connect first. Disconnect releases the session, shuts the SDK down and clears
 * the manager. Every public instance method catches exceptions and returns them as a
 * CameraHandlerResult with Success false and the exception message appended. RotateImageIfNeeded
 * is static and works on a saved file regardless of camera state.
 */
using Accord;
using CameraControl.Devices;
using Canon.Eos.Framework;
using Canon.Eos.Framework.Internal.SDK;
using Manager.LogHandlers;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Manager.CameraHandlers
{
    public class CanonCameraHandler
    {
        /// <summary>
        /// Lazy&lt;T&gt; in its default mode builds the handler once, on the first read of
        /// Instance, even when several threads read it at the same time; the private constructor
        /// keeps that the only instance.
        /// </summary>
        private static readonly Lazy<CanonCameraHandler> _instance = new Lazy<CanonCameraHandler>(() => new CanonCameraHandler());
        public static CanonCameraHandler Instance => _instance.Value;

        private CanonCameraHandler()
        {
        }
        /// <summary>
        /// Null until Connect, and again after a Disconnect that found a selected device. SetIso,
        /// the other setters, Focus, StartLiveView and TakePhoto dereference it without a check, so
        /// calling them then throws inside their try and returns a failure.
        /// </summary>
        public CameraDeviceManager DeviceManager { get; set; }


        [LogAspect]
        public CameraHandlerResult SetIso(string value)
        {
            try
            {
                // Values are matched by exact, case-sensitive string equality, so the caller must
                // pass one of the camera's reported strings verbatim. The first equal entry is
                // applied; an empty list or no match falls through to the failure below.
                foreach (var item in this.DeviceManager.SelectedCameraDevice.IsoNumber.Values)
                {
                    if (item == value)
                    {
                        this.DeviceManager.SelectedCameraDevice.IsoNumber.SetValue(item, true);
                        return new CameraHandlerResult() { Success = true, Message = "", Data = null };
                    }
                }

                return new CameraHandlerResult() { Success = false, Message = "ISOMode not found", Data = null };
            }
            catch (Exception ex)
            {
                return new CameraHandlerResult() { Success = false, Message = "Error send settings to camera: " + ex.Message, Data = null };
            }
        }
        [LogAspect]
        public CameraHandlerResult SetWhiteBalance(string value)
        {
            try
            {
                // Same exact-match lookup as SetIso, on the white balance list.
                foreach (var item in this.DeviceManager.SelectedCameraDevice.WhiteBalance.Values)
                {
                    if (item == value)
                    {
                        this.DeviceManager.SelectedCameraDevice.WhiteBalance.SetValue(item, true);
                        return new CameraHandlerResult() { Success = true, Message = "", Data = null };
                    }
                }

                return new CameraHandlerResult() { Success = false, Message = "WhiteBalance not found", Data = null };
            }
            catch (Exception ex)
            {
                return new CameraHandlerResult() { Success = false, Message = "Error send settings to camera: " + ex.Message, Data = null };
            }
        }
        [LogAspect]
        public CameraHandlerResult SetExposureCompensation(string value)
        {
            try
            {
                // Same exact-match lookup as SetIso, on the exposure compensation list.
                foreach (var item in this.DeviceManager.SelectedCameraDevice.ExposureCompensation.Values)
                {
                    if (item == value)
                    {
                        this.DeviceManager.SelectedCameraDevice.ExposureCompensation.SetValue(item, true);
                        return new CameraHandlerResult() { Success = true, Message = "", Data = null };
                    }
                }

                return new CameraHandlerResult() { Success = false, Message = "ExposureCompensation not found", Data = null };
            }
            catch (Exception ex)
            {
                return new CameraHandlerResult() { Success = false, Message = "Error send settings to camera: " + ex.Message, Data = null };
            }
        }

        [LogAspect]
        public CameraHandlerResult Connect()
        {
            try
            {
                // A new manager is built on every call, so the device selection from an earlier
                // Connect is not carried over; the earlier manager's connections are closed first.
                this.DeviceManager?.CloseAll();
                this.DeviceManager = new CameraDeviceManager(null);
                this.DeviceManager.DisableNativeDrivers = false;
                this.DeviceManager.UseExperimentalDrivers = true;
                this.DeviceManager.StartInNewThread = false;
                // The EosFramework instance is not kept; it and EdsInitializeSDK both run before
                // ConnectToCamera, so the SDK is initialized before the manager looks for devices.
                new EosFramework();
                Edsdk.EdsInitializeSDK();
                bool connected = this.DeviceManager.ConnectToCamera();

                if (connected)
                {
                    // Success needs ConnectToCamera to return true and at least one connected
                    // device. The first device whose display name contains "canon" in any letter
                    // case becomes the selection. If no name matches, SelectedCameraDevice is left
                    // as the manager set it and success is still returned.
                    if (this.DeviceManager.ConnectedDevices.Count() > 0)
                    {
                        foreach (var item in this.DeviceManager.ConnectedDevices)
                        {
                            if (item.DisplayName.ToLower().Contains("canon"))
                            {
                                this.DeviceManager.SelectedCameraDevice = item;
                                break;
                            }
                        }
                        return new CameraHandlerResult() { Success = true, Message = "", Data = null };
                    }
                }
                return new CameraHandlerResult() { Success = false, Message = "Kamera bulunamadı", Data = null };
            }
            catch (Exception ex)
            {
                return new CameraHandlerResult() { Success = false, Message = "Kameraya bağlanırken hata ile karşılaşıldı: " + ex.Message, Data = null };
            }
        }
        [LogAspect]
        public CameraHandlerResult Disconnect()
        {
            try
            {
                // With no selected device nothing is released, the SDK stays initialized and
                // DeviceManager keeps its value, yet success is still returned.
                if (this.DeviceManager?.SelectedCameraDevice != null)
                {
                    Edsdk.EdsCloseSession(this.DeviceManager.SelectedCameraDevice.AddressOf());
                    Edsdk.EdsRelease(this.DeviceManager.SelectedCameraDevice.AddressOf());
                    this.DeviceManager.DisconnectCamera(this.DeviceManager.SelectedCameraDevice);
                    this.DeviceManager.CloseAll();
                    // The SDK is shut down only once the camera is released and disconnected.
                    Edsdk.EdsTerminateSDK();
                    this.DeviceManager = null;
                }
                return new CameraHandlerResult() { Success = true, Message = "", Data = null };
            }
            catch (Exception ex)
            {
                return new CameraHandlerResult() { Success = false, Message = "Kameraya bağlantısı sonlandırılırken hata ile karşılaşıldı: " + ex.Message, Data = null };
            }
        }
        [LogAspect]
        public CameraHandlerResult StartLiveView()
        {
            try
            {
                // The Focus result is ignored, so a failed focus does not stop live view from
                // starting; the 250 ms wait blocks the calling thread before StartLiveView is
                // sent.
                this.Focus();
                Task.Delay(250).Wait();
                this.DeviceManager.SelectedCameraDevice.StartLiveView();
                return new CameraHandlerResult() { Success = true, Message = "", Data = null };
            }
            catch (Exception ex)
            {
                return new CameraHandlerResult() { Success = false, Message = "Canlı yayın başlatılırken hata ile karşılaşıldı: " + ex.Message, Data = null };
            }
        }
        [LogAspect]
        public CameraHandlerResult StopLiveView()
        {
            try
            {
                // The ?. only covers a null DeviceManager, which turns the call into a no-op
                // reported as success; a null SelectedCameraDevice throws and is reported as a
                // failure.
                this.DeviceManager?.SelectedCameraDevice.StopLiveView();
                return new CameraHandlerResult() { Success = true, Message = "", Data = null };
            }
            catch (Exception ex)
            {
                return new CameraHandlerResult() { Success = false, Message = "Canlı yayın durdurulurken hata ile karşılaşıldı: " + ex.Message, Data = null };
            }
        }
        [LogAspect]
        public CameraHandlerResult TakePhoto(bool focus = false)
        {
            try
            {
                // focus defaults to false, which takes the CapturePhotoNoAf path. The result
                // carries no image data or file path.
                if (focus)
                    this.DeviceManager.SelectedCameraDevice.CapturePhoto();
                else
                    this.DeviceManager.SelectedCameraDevice.CapturePhotoNoAf();

                return new CameraHandlerResult() { Success = true, Message = "", Data = null };
            }
            catch (Exception ex)
            {
                return new CameraHandlerResult() { Success = false, Message = "Fotoğraf çekilirken hata ile karşılaşıldı: " + ex.Message, Data = null };
            }
        }
        [LogAspect]
        public CameraHandlerResult Focus()
        {
            try
            {
                this.DeviceManager.SelectedCameraDevice.AutoFocus();
                return new CameraHandlerResult() { Success = true, Message = "", Data = null };
            }
            catch (Exception ex)
            {
                return new CameraHandlerResult() { Success = false, Message = "Focus gönderilirken hata ile karşılaşıldı: " + ex.Message, Data = null };
            }
        }

        /// <summary>
        /// A landscape file (width &gt; height) is turned 90° clockwise, so 1920x1080 becomes
        /// 1080x1920. Portrait and square files are rewritten with their orientation unchanged. The
        /// file is read into memory first because GDI+ keeps a file open, even through a clone,
        /// while a bitmap loaded from it lives, and refuses to save over it.
        /// </summary>
        [LogAspect]
        public static void RotateImageIfNeeded(string filePath)
        {
            // Orientation is judged only from pixel width and height, not from metadata. A second
            // call on the same file does not turn it again: after the first call 1080x1920 is
            // taller than wide, so the file is only rewritten.
            using (var image = new Bitmap(new MemoryStream(File.ReadAllBytes(filePath))))
            {
                if (image.Width > image.Height)
                {

                    image.RotateFlip(RotateFlipType.Rotate90FlipNone);
                }
                using (Bitmap imageCopy = (Bitmap)image.Clone())
                {
                    imageCopy.Save(filePath);
                }
            }
        }
    }

    /// <summary>
    /// Return type shared by both handlers. Data is null except on Logitech Connect success, where
    /// it holds the chosen frame size, and on Logitech TakePhoto success, where it holds the photo
    /// path. Message is empty on Canon successes.
    /// </summary>
    public class CameraHandlerResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public object Data { get; set; }
    }
}
