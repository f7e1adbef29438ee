using Manager.PaparaQRHandlers;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace Manager.Tests
{
    public class PaparaQRHandlerTests : IDisposable
    {
        private readonly PaparaServer.PaparaServer _server;

        public PaparaQRHandlerTests()
        {
            // Port 0 lets the system choose a free port, which is read and then released for the
            // server to use.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            _server = new PaparaServer.PaparaServer(port);
            _server.Start();
            // Set for each test, so the handler's calls go to this test's port.
            Environment.SetEnvironmentVariable("PAPARA_QR_URL", $"http://localhost:{port}/qrpayments");
        }

        public void Dispose()
        {
            _server.Stop();
            Environment.SetEnvironmentVariable("PAPARA_QR_URL", null);
        }

        [Fact]
        public async Task PaymentSavesTheQRImageAndValidateAnswersPaidOnlyOnceMarked()
        {
            var payment = await PaparaQRHandler.Payment(25.50m, "REF-1", "Photo");
            Assert.True(payment.Success);
            using (var image = new Bitmap(payment.QR))
                Assert.Equal(ImageFormat.Png.Guid, image.RawFormat.Guid);
            File.Delete(payment.QR);

            var unpaid = await PaparaQRHandler.Validate("REF-1");
            Assert.False(unpaid.Success);
            // The server's 402 for an unpaid reference appears in the message as PaymentRequired.
            Assert.Equal("PaparaQR doğrulanamadı. Status Code: PaymentRequired", unpaid.Message);
            _server.MarkPaid("REF-1");
            Assert.True((await PaparaQRHandler.Validate("REF-1")).Success);
        }

        [Fact]
        public async Task RefusedPaymentReportsTheStatusCode()
        {
            var payment = await PaparaQRHandler.Payment(0m, "REF-2", "Photo");

            Assert.False(payment.Success);
            Assert.Null(payment.QR);
            // BadRequest is the server's 400 for an amount that is not positive, and no QR file
            // path is given.
            Assert.Equal("PaparaQR oluşturulamadı. Status Code: BadRequest", payment.Message);
        }

        [Fact]
        public async Task PaymentWithNoServiceReportsTheError()
        {
            // Stopping the server first makes the request fail to connect, which sends the handler
            // down its error path.
            _server.Stop();

            var payment = await PaparaQRHandler.Payment(25.50m, "REF-3", "Photo");

            Assert.False(payment.Success);
            Assert.StartsWith("PaparaQR Hata: ", payment.Message);
        }
    }
}
