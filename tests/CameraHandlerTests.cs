/*
 * Drives the Canon and Logitech singleton handlers against the stubbed camera libraries, checking
 * both the returned results and the state left on the simulated devices. The Canon test follows
 * one camera from Connect through its settings, live view and both photo modes to Disconnect,
 * reading the stub's values and counters back. The Logitech test checks that a photo is refused
 * before live view and that one is saved at the largest stub size. It also checks that live view
 * can be stopped from inside a frame event. The rotation theory checks that only wider-than-tall
 * images are turned.
 */
using Manager.CameraHandlers;
using System.Drawing;
using System.IO;
using System.Threading;
using Xunit;

// The handlers are singletons, so tests that drive them must not run at the same time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Manager.Tests
{
    public class CameraHandlerTests
    {
        [Fact]
        public void CanonRunsEveryStepOnTheSelectedCamera()
        {
            var canon = CanonCameraHandler.Instance;
            Assert.True(canon.Connect().Success);
            // Taken now because after Disconnect the manager itself is null, leaving no way to
            // reach the device.
            var camera = canon.DeviceManager.SelectedCameraDevice;
            Assert.Equal("Canon EOS 2000D", camera.DisplayName);

            Assert.True(canon.SetIso("400").Success);
            Assert.Equal("400", camera.IsoNumber.Value);
            // 12345 is not in the stub's ISO list, so the call fails and the earlier 400 stays on
            // the camera.
            var unlisted = canon.SetIso("12345");
            Assert.False(unlisted.Success);
            Assert.Equal("ISOMode not found", unlisted.Message);
            Assert.Equal("400", camera.IsoNumber.Value);
            Assert.True(canon.SetWhiteBalance("Daylight").Success);
            Assert.Equal("Daylight", camera.WhiteBalance.Value);
            Assert.True(canon.SetExposureCompensation("+1.0").Success);
            Assert.Equal("+1.0", camera.ExposureCompensation.Value);

            Assert.True(canon.StartLiveView().Success);
            Assert.True(camera.IsLiveViewOn);
            Assert.True(canon.TakePhoto(true).Success);
            Assert.True(canon.TakePhoto().Success);
            // The two calls land one on each stub counter, so the argument chooses between
            // autofocus and no-autofocus capture.
            Assert.Equal(1, camera.PhotosWithAutoFocus);
            Assert.Equal(1, camera.PhotosWithoutAutoFocus);
            Assert.True(canon.StopLiveView().Success);
            Assert.False(camera.IsLiveViewOn);

            Assert.True(canon.Disconnect().Success);
            Assert.Null(canon.DeviceManager);
        }

        [Fact]
        public void LogitechSavesOneFrameOnlyDuringLiveView()
        {
            var logitech = LogitechCameraHandler.Instance;
            string taken = null;
            var photoTaken = new ManualResetEventSlim();
            System.Action<string> onPhotoTaken = path => { taken = path; photoTaken.Set(); };
            logitech.OnPhotoTaken += onPhotoTaken;
            System.Action<Bitmap> onFrame = null;
            try
            {
                var connected = logitech.Connect();
                Assert.True(connected.Success);
                // Connect reports 1920x1080, the larger of the stub's two sizes, although the stub
                // device starts at 1280x720.
                Assert.Equal(new Size(1920, 1080), connected.Data);

                var refused = logitech.TakePhoto();
                Assert.False(refused.Success);
                // Before StartLiveView no frame can be saved, so TakePhoto fails with the
                // handler's not-started message.
                Assert.Equal("Canlı görüntü başlatılmamış.", refused.Message);

                Assert.True(logitech.StartLiveView().Success);
                var photo = logitech.TakePhoto();
                Assert.True(photo.Success);
                // The path is given both as the result's Data and through OnPhotoTaken, and the
                // event may come later on the capture thread, hence the 5000 ms wait.
                Assert.True(photoTaken.Wait(5000));
                Assert.Equal(photo.Data, taken);
                using (var image = new Bitmap(taken))
                    Assert.Equal(new Size(1920, 1080), image.Size);
                File.Delete(taken);

                Assert.True(logitech.StopLiveView().Success);

                // Live view started again delivers each frame once: the handler stops it at its
                // first frame, and the capture thread ends after that frame.
                while (logitech.StopLiveView().Success) Thread.Sleep(50);
                int frames = 0;
                var frameReceived = new ManualResetEventSlim();
                // The handler is stopped from inside its own frame event; frames counts any calls
                // that still arrive after that stop.
                onFrame = frame => { frames++; logitech.StopLiveView(); frameReceived.Set(); };
                logitech.OnFrameReceived += onFrame;
                Assert.True(logitech.StartLiveView().Success);
                Assert.True(frameReceived.Wait(5000));
                while (logitech.StopLiveView().Success) Thread.Sleep(50);
                // Exactly one means the stop took effect before the stub's next frame, which comes
                // about 200 ms later.
                Assert.Equal(1, frames);

                Assert.True(logitech.Disconnect().Success);
            }
            finally
            {
                // The handler is a singleton, so these lambdas would otherwise stay subscribed and
                // run during later tests.
                logitech.OnPhotoTaken -= onPhotoTaken;
                logitech.OnFrameReceived -= onFrame;
            }
        }

        /// <summary>
        /// Each case writes a blank PNG of the given size to a fresh temp file, rotates it in place
        /// and reads the size back: 1920x1080 becomes 1080x1920, while 1080x1920 is left unchanged.
        /// </summary>
        [Theory]
        [InlineData(1920, 1080, 1080, 1920)]
        [InlineData(1080, 1920, 1080, 1920)]
        public void RotateImageIfNeededTurnsOnlyLandscapeToPortrait(int width, int height, int expectedWidth, int expectedHeight)
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".png");
            using (var bitmap = new Bitmap(width, height))
                bitmap.Save(path);

            LogitechCameraHandler.RotateImageIfNeeded(path);

            using (var image = new Bitmap(path))
                Assert.Equal(new Size(expectedWidth, expectedHeight), image.Size);
            File.Delete(path);
        }
    }
}
