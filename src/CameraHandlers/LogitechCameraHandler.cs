/*
 * Wraps one DirectShow video input, chosen by name, behind a single lazily created instance and
 * passes its frames to subscribers through two events. The device list is read once in the
 * constructor. Connect creates and configures _videoDevice, and StartLiveView attaches a frame
 * handler and starts capture. TakePhoto depends on capture already running because it saves the
 * next frame that arrives. Frame handlers, and so OnFrameReceived and OnPhotoTaken subscribers,
 * run on the capture device's thread, not on the caller's.
 */
using AForge.Video.DirectShow;
using AForge.Video;
using System;
using Manager.LogHandlers;
using System.Drawing;
using System.IO;

namespace Manager.CameraHandlers
{
    public class LogitechCameraHandler
    {
        private static readonly Lazy<LogitechCameraHandler> _instance = new Lazy<LogitechCameraHandler>(() => new LogitechCameraHandler());
        public static LogitechCameraHandler Instance => _instance.Value;

        private VideoCaptureDevice _videoDevice;
        /// <summary>
        /// Filled once when the singleton is built, so a camera plugged in afterwards is not seen
        /// by Connect.
        /// </summary>
        private FilterInfoCollection _videoDevices;
        /// <summary>
        /// Kept so StartLiveView can unsubscribe the handler from an earlier start before adding a
        /// new one.
        /// </summary>
        private NewFrameEventHandler _liveViewHandler;

        public event Action<Bitmap> OnFrameReceived;
        /// <summary>
        /// Raised with the file path after the captured frame has been saved.
        /// </summary>
        public event Action<string> OnPhotoTaken;
        private LogitechCameraHandler()
        {
            _videoDevices = new FilterInfoCollection(FilterCategory.VideoInputDevice);
        }

        [LogAspect]
        public CameraHandlerResult Connect()
        {
            try
            {
                if (_videoDevices.Count == 0)
                {
                    return new CameraHandlerResult { Success = false, Data = null, Message = "Kamera bulunamadı." };
                }

                FilterInfo camera = null;
                foreach(FilterInfo item in _videoDevices)
                {
                    // Picks the first device whose name contains "brio" in any letter case; other
                    // cameras in the list are ignored.
                    if(item.Name.ToLower().Contains("brio"))
                    {
                        camera = item;
                        break;
                    }
                }

                if (camera == null)
                {
                    return new CameraHandlerResult { Success = false, Data = null, Message = "Logitech Brio kamera bulunamadı." };
                }
                // The device is created here but not started. When 1920x1080 is not offered,
                // _videoDevice stays assigned at its default resolution even though a failure is
                // returned. A device still running from an earlier Connect is stopped first.
                _videoDevice?.SignalToStop();
                _videoDevice = new VideoCaptureDevice(camera.MonikerString);
                VideoCapabilities[] capabilities = _videoDevice.VideoCapabilities;

                // HD Çözünürlüğü (1920x1080) Bulma
                // HD destekliyorsa
                VideoCapabilities hd = Array.Find(capabilities, c => c.FrameSize.Width == 1920 && c.FrameSize.Height == 1080);

                if (hd != null)
                {
                    _videoDevice.VideoResolution = hd;
                    return new CameraHandlerResult { Success = true, Data = hd.FrameSize, Message = "Kamera HD çözünürlüğe ayarlandı." };
                }
                else
                {
                    return new CameraHandlerResult { Success = false, Data = null, Message = "HD çözünürlük desteklenmiyor." };
                }
            }
            catch (Exception ex)
            {
                return new CameraHandlerResult { Success = false, Data = null, Message = $"Hata: {ex.Message}" };
            }
        }

        [LogAspect]
        public CameraHandlerResult Disconnect()
        {
            try
            {
                // Only a running device is stopped and cleared. A connected but never started
                // device keeps _videoDevice, so StartLiveView still works after this returns
                // success. SignalToStop does not wait for the capture thread to end.
                if (_videoDevice != null && _videoDevice.IsRunning)
                {
                    _videoDevice.SignalToStop();
                    _videoDevice = null;
                }
                return new CameraHandlerResult { Success = true, Data = null, Message = "Kamera bağlantısı kesildi." };
            }
            catch (Exception ex)
            {
                return new CameraHandlerResult { Success = false, Data = null, Message = $"Hata: {ex.Message}" };
            }
        }

        [LogAspect]
        public CameraHandlerResult StartLiveView()
        {
            if (_videoDevice == null)
            {
                return new CameraHandlerResult { Success = false, Data = null, Message = "Kamera bağlı değil." };
            }
            else
            {
                try
                {
                    // The frame is cloned and the clone is disposed right after the event returns.
                    // Subscribers must copy the bitmap if they want to keep it. The handler of an
                    // earlier start is removed first, so each frame is delivered once.
                    _videoDevice.NewFrame -= _liveViewHandler;
                    _liveViewHandler = (sender, eventArgs) =>
                    {
                        using (Bitmap frame = (Bitmap)eventArgs.Frame.Clone())
                        {
                            OnFrameReceived?.Invoke(frame);
                        }
                    };
                    _videoDevice.NewFrame += _liveViewHandler;
                    _videoDevice.Start();
                    return new CameraHandlerResult { Success = true, Data = null, Message = "Canlı görüntü başlatıldı." };
                }
                catch (Exception ex)
                {
                    return new CameraHandlerResult { Success = false, Data = null, Message = $"Canlı görüntü başlatılamadı: {ex.Message}" };
                }
            }
        }

        [LogAspect]
        public CameraHandlerResult StopLiveView()
        {
            try
            {
                if (_videoDevice != null && _videoDevice.IsRunning)
                {
                    // _videoDevice is kept, so StartLiveView can restart it without a new Connect.
                    // The live view handler also stays attached until the next StartLiveView
                    // replaces it.
                    _videoDevice.SignalToStop();
                    return new CameraHandlerResult { Success = true, Data = null, Message = "Canlı görüntü durduruldu." };
                }
                else
                {
                    return new CameraHandlerResult { Success = false, Data = null, Message = "Canlı görüntü zaten durdurulmuş." };
                }
            }
            catch (Exception ex)
            {
                return new CameraHandlerResult { Success = false, Data = null, Message = $"Hata: {ex.Message}" };
            }
        }

        [LogAspect]
        public CameraHandlerResult TakePhoto()
        {
            // The photo is taken from the live stream, so live view must already be running.
            if (_videoDevice == null || !_videoDevice.IsRunning)
            {
                return new CameraHandlerResult { Success = false, Data = null, Message = "Canlı görüntü başlatılmamış." };
            }
            else
            {
                try
                {
                    // The name has one-second resolution and no folder. The file lands in the
                    // process's current directory, and two photos in the same second get the same
                    // path, the later save replacing the earlier one.
                    string tempFilePath = $"photo_{DateTime.Now:yyyyMMddHHmmss}.jpg";
                    // Copied to a local so the handler unsubscribes from the same device it was
                    // added to, even if _videoDevice is replaced before the next frame.
                    VideoCaptureDevice device = _videoDevice;
                    NewFrameEventHandler handler = null;
                    handler = (sender, eventArgs) =>
                    {
                        // The handler removes itself on its first frame, so each call saves a
                        // single frame.
                        device.NewFrame -= handler;
                        using (Bitmap frame = (Bitmap)eventArgs.Frame.Clone())
                        {
                            frame.Save(tempFilePath);
                            OnPhotoTaken?.Invoke(tempFilePath);
                        }
                    };
                    device.NewFrame += handler;
                    // Success is returned before any frame arrives, so no file exists at Data's
                    // path yet; OnPhotoTaken signals when it does. If capture stops first, the
                    // handler never fires and no file is written.
                    return new CameraHandlerResult { Success = true, Data = tempFilePath, Message = "Fotoğraf çekildi." };
                }
                catch (Exception ex)
                {
                    return new CameraHandlerResult { Success = false, Data = null, Message = $"Fotoğraf çekilemedi: {ex.Message}" };
                }
            }
        }

        /// <summary>
        /// Same rule as the Canon version: a landscape file is turned 90° clockwise and saved back
        /// to the same path, from a copy read into memory.
        /// </summary>
        [LogAspect]
        public static void RotateImageIfNeeded(string filePath)
        {
            // Same width-versus-height test as the Canon version, with no use of metadata.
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
}
