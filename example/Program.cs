/*
 * Drives both camera handlers from the command line and, if given enough arguments, the Papara QR
 * handler, printing every handler result through Print. For the Logitech camera it subscribes to
 * OnPhotoTaken before taking the photo. It then waits up to five seconds for that event before
 * rotating and opening the file. For the Canon camera it applies the first three arguments as ISO,
 * white balance and exposure compensation before live view and a photo. With five or more
 * arguments, the fourth is the amount and the fifth is the reference used for both Payment and
 * Validate.
 */
using Manager.CameraHandlers;
using Manager.PaparaQRHandlers;
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;

namespace Example
{
    /// <summary>
    /// Plays the host's part: runs the Logitech camera, then the Canon camera, and prints each result;
    /// given an amount and a reference, it then asks for a Papara QR payment and validates it.
    /// </summary>
    internal static class Program
    {
        private static void Print(string step, CameraHandlerResult result)
        {
            Console.WriteLine($"{step}: Success={result.Success} Message={result.Message} Data={result.Data}");
        }

        private static int Main(string[] args)
        {
            // The three camera settings are required, while the amount and reference are optional
            // and are only used when both are present.
            if (args.Length < 3)
            {
                Console.WriteLine("Usage: Example.exe <iso> <whiteBalance> <exposureCompensation> [<amount> <referenceId>]");
                return 1;
            }

            var logitech = LogitechCameraHandler.Instance;
            var photoTaken = new ManualResetEventSlim();
            string photo = null;
            // Subscribed before TakePhoto so the event is not missed; it stores the path and
            // releases the wait below.
            logitech.OnPhotoTaken += path => { photo = path; photoTaken.Set(); };
            Print("Logitech Connect", logitech.Connect());
            Print("Logitech StartLiveView", logitech.StartLiveView());
            Print("Logitech TakePhoto", logitech.TakePhoto());
            // If no photo arrives within 5000 ms, rotation and the size print are skipped, but
            // live view is still stopped and the camera disconnected.
            if (photoTaken.Wait(5000))
            {
                LogitechCameraHandler.RotateImageIfNeeded(photo);
                using (var image = new Bitmap(photo))
                    Console.WriteLine($"Logitech photo: {Path.GetFullPath(photo)} {image.Width}x{image.Height}");
            }
            Print("Logitech StopLiveView", logitech.StopLiveView());
            Print("Logitech Disconnect", logitech.Disconnect());

            var canon = CanonCameraHandler.Instance;
            Print("Canon Connect", canon.Connect());
            // Settings are passed as strings; per the tests, an ISO the camera does not list gives
            // a failed result rather than an exception.
            Print("Canon SetIso", canon.SetIso(args[0]));
            Print("Canon SetWhiteBalance", canon.SetWhiteBalance(args[1]));
            Print("Canon SetExposureCompensation", canon.SetExposureCompensation(args[2]));
            Print("Canon StartLiveView", canon.StartLiveView());
            Print("Canon TakePhoto", canon.TakePhoto(true));
            Print("Canon StopLiveView", canon.StopLiveView());
            Print("Canon Disconnect", canon.Disconnect());

            if (args.Length >= 5)
            {
                // InvariantCulture makes a point the decimal separator on any machine, so "25.50"
                // reads as 25.50; a malformed amount throws, and .Result blocks until the request
                // ends.
                var payment = PaparaQRHandler.Payment(decimal.Parse(args[3], CultureInfo.InvariantCulture), args[4], "Photo").Result;
                Console.WriteLine($"Papara Payment: Success={payment.Success} QR={payment.QR} Message={payment.Message}");
                // Validate runs right after Payment, so it reports the service's answer for a
                // payment that was only just created.
                var validation = PaparaQRHandler.Validate(args[4]).Result;
                Console.WriteLine($"Papara Validate: Success={validation.Success} Message={validation.Message}");
            }
            // Gives 0 whatever the results were; only too few arguments give 1.
            return 0;
        }
    }
}
