// Stand-in for the Papara QR payment service (a billing service, not rebuilt), on localhost:
// POST /qrpayments records an unpaid payment and answers a PNG with its reference and amount;
// GET /qrpayments?referenceId=... answers 200 only for a payment marked paid, else 402.
// Nothing over HTTP marks a payment paid: only an in-process call to MarkPaid does.
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;

namespace PaparaServer
{
    public class PaparaServer
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly ConcurrentDictionary<string, bool> _paid = new ConcurrentDictionary<string, bool>();

        public PaparaServer(int port)
        {
            _listener.Prefixes.Add($"http://localhost:{port}/");
        }

        public static void Main(string[] args)
        {
            new PaparaServer(int.Parse(args[0])).Start();
            Console.WriteLine($"Papara stand-in listening on http://localhost:{args[0]}/qrpayments");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = _listener.GetContext();
                    }
                    catch (Exception) when (!_listener.IsListening)
                    {
                        break;
                    }
                    try
                    {
                        Handle(context);
                    }
                    catch (Exception)
                    {
                        context.Response.StatusCode = 400;
                        context.Response.Close();
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        public void MarkPaid(string referenceId)
        {
            _paid[referenceId] = true;
        }

        private void Handle(HttpListenerContext context)
        {
            var response = context.Response;
            if (context.Request.Url.AbsolutePath != "/qrpayments")
                response.StatusCode = 404;
            else if (context.Request.HttpMethod == "GET")
                response.StatusCode = _paid.TryGetValue(context.Request.QueryString["referenceId"] ?? "", out bool paid) && paid ? 200 : 402;
            else if (context.Request.HttpMethod == "POST")
            {
                JObject payment;
                using (var reader = new StreamReader(context.Request.InputStream))
                    payment = JObject.Parse(reader.ReadToEnd());
                decimal amount = (decimal?)payment["Amount"] ?? 0;
                string referenceId = (string)payment["ReferenceId"];
                if (amount <= 0 || string.IsNullOrEmpty(referenceId))
                    response.StatusCode = 400;
                else
                {
                    _paid[referenceId] = false;
                    response.ContentType = "image/png";
                    using (var image = new Bitmap(320, 80))
                    using (var graphics = Graphics.FromImage(image))
                    using (var font = new Font(FontFamily.GenericSansSerif, 12))
                    {
                        graphics.Clear(Color.White);
                        graphics.DrawString(referenceId + "\n" + amount.ToString("0.00", CultureInfo.InvariantCulture) + " TL", font, Brushes.Black, 10, 10);
                        image.Save(response.OutputStream, ImageFormat.Png);
                    }
                }
            }
            else
                response.StatusCode = 405;
            response.Close();
        }
    }
}
