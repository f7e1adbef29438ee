// Stand-in for AForge.Video and AForge.Video.DirectShow: one simulated "Logitech BRIO" video input
// that sends blank frames of the chosen size. No webcam or DirectShow is on these machines.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;

namespace AForge.Video
{
    public delegate void NewFrameEventHandler(object sender, NewFrameEventArgs eventArgs);

    public class NewFrameEventArgs : EventArgs
    {
        public NewFrameEventArgs(Bitmap frame)
        {
            Frame = frame;
        }

        public Bitmap Frame { get; }
    }
}

namespace AForge.Video.DirectShow
{
    public static class FilterCategory
    {
        public static readonly Guid VideoInputDevice = new Guid("860BB310-5D01-11D0-BD3B-00A0C911CE86");
    }

    public class FilterInfo
    {
        public FilterInfo(string name, string monikerString)
        {
            Name = name;
            MonikerString = monikerString;
        }

        public string Name { get; }
        public string MonikerString { get; }
    }

    public class FilterInfoCollection : List<FilterInfo>
    {
        public FilterInfoCollection(Guid category)
        {
            // One fixed device for the video-input category and none otherwise; AForge lists the
            // DirectShow devices it finds.
            if (category == FilterCategory.VideoInputDevice)
                Add(new FilterInfo("Logitech BRIO", "stub:brio"));
        }
    }

    public class VideoCapabilities
    {
        public Size FrameSize { get; set; }
    }

    public class VideoCaptureDevice
    {
        private Thread _thread;
        private volatile bool _stop;

        public VideoCaptureDevice(string deviceMoniker)
        {
            // Set to the first fixed size here; AForge reads the sizes from the device and leaves
            // this null, meaning the device default.
            VideoResolution = VideoCapabilities[0];
        }

        public VideoCapabilities[] VideoCapabilities { get; } =
        {
            new VideoCapabilities { FrameSize = new Size(1280, 720) },
            new VideoCapabilities { FrameSize = new Size(1920, 1080) }
        };

        public VideoCapabilities VideoResolution { get; set; }
        public event AForge.Video.NewFrameEventHandler NewFrame;
        public bool IsRunning => _thread != null && _thread.IsAlive;

        public void Start()
        {
            _stop = false;
            _thread = new Thread(() =>
            {
                while (!_stop)
                {
                    using (var frame = new Bitmap(VideoResolution.FrameSize.Width, VideoResolution.FrameSize.Height))
                        NewFrame?.Invoke(this, new AForge.Video.NewFrameEventArgs(frame));
                    Thread.Sleep(200);
                }
            }) { IsBackground = true };
            _thread.Start();
        }

        public void SignalToStop()
        {
            _stop = true;
        }
    }
}
