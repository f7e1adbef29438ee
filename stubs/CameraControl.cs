// Stand-in for CameraControl.Devices: a device manager that finds one simulated Canon camera,
// which keeps what was done to it. No camera or driver is on these machines.
using System.Collections.Generic;

namespace CameraControl.Devices
{
    public class CameraDeviceManager
    {
        public CameraDeviceManager(string dataFolder)
        {
        }

        public bool DisableNativeDrivers { get; set; }
        public bool UseExperimentalDrivers { get; set; }
        public bool StartInNewThread { get; set; }
        public List<CameraDevice> ConnectedDevices { get; } = new List<CameraDevice>();
        public CameraDevice SelectedCameraDevice { get; set; }

        /// <summary>
        /// Each call adds one more simulated camera and selects none; the library searches for
        /// attached cameras.
        /// </summary>
        public bool ConnectToCamera()
        {
            ConnectedDevices.Add(new CameraDevice());
            return true;
        }

        public void DisconnectCamera(CameraDevice device)
        {
            ConnectedDevices.Remove(device);
        }

        public void CloseAll()
        {
            ConnectedDevices.Clear();
            SelectedCameraDevice = null;
        }
    }

    public class CameraDevice
    {
        public string DisplayName { get; } = "Canon EOS 2000D";
        public PropertyValue IsoNumber { get; } = new PropertyValue("100", "200", "400", "800", "1600", "3200", "6400");
        public PropertyValue WhiteBalance { get; } = new PropertyValue("Auto", "Daylight", "Cloudy", "Tungsten", "Fluorescent", "Flash");
        public PropertyValue ExposureCompensation { get; } = new PropertyValue("-2.0", "-1.0", "0.0", "+1.0", "+2.0");
        public bool IsLiveViewOn { get; private set; }
        public int PhotosWithAutoFocus { get; private set; }
        public int PhotosWithoutAutoFocus { get; private set; }

        public void StartLiveView() { IsLiveViewOn = true; }

        public void StopLiveView() { IsLiveViewOn = false; }

        /// <summary>
        /// Only counts here; the library's device fires the camera's shutter.
        /// </summary>
        public void CapturePhoto() { PhotosWithAutoFocus++; }

        public void CapturePhotoNoAf() { PhotosWithoutAutoFocus++; }

        public void AutoFocus() { }
    }

    public class PropertyValue
    {
        public PropertyValue(params string[] values)
        {
            Values = new List<string>(values);
            Value = values[0];
        }

        public List<string> Values { get; }
        public string Value { get; private set; }

        public void SetValue(string value, bool notify)
        {
            Value = value;
        }
    }
}
