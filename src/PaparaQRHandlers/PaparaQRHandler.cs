/*
 * Talks to a QR payments service over HTTP. Payment posts an order as JSON and saves the response
 * body as a PNG file in the temp folder, and Validate queries the same address by reference id.
 * Both read the address from PaymentsUrl at each call and build a fresh HttpClient with a
 * three-second timeout and an ApiKey header. Each reports its outcome as a PaparaQRResult instead
 * of throwing.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Manager.PaparaQRHandlers
{
    public static class PaparaQRHandler
    {
        /// <summary>
        /// The QR payments address: PAPARA_QR_URL when it is set, read at each call, else Papara's own.
        /// </summary>
        private static string PaymentsUrl => Environment.GetEnvironmentVariable("PAPARA_QR_URL") ?? "https://merchant-api.papara.com/qrpayments";

        #region Create

        /// <summary>
        /// Returns Success true, with QR holding the saved file's path, when the service answers
        /// with a success status. Any other status or any exception gives Success false with the
        /// reason in Message and QR left null.
        /// </summary>
        public static async Task<PaparaQRResult> Payment(decimal amount, string referenceId, string orderDescription)
        {
            PaparaQRResult responseObj = new PaparaQRResult();

            try
            {
                var paymentRequest = new PaparaQRPaymentRequest
                {
                    Amount = amount,
                    ReferenceId = referenceId,
                    OrderDescription = orderDescription
                };

                // Json.NET keeps the declared property names by default, so the body carries
                // Amount, ReferenceId and OrderDescription.
                string jsonContent = JsonConvert.SerializeObject(paymentRequest);
                var httpContent = new StringContent(jsonContent, Encoding.UTF8, "application/json");

                using (var httpClient = new HttpClient())
                {
                    // A request that runs past three seconds throws inside the try block and comes
                    // back as a failed result.
                    httpClient.Timeout = TimeSpan.FromSeconds(3);
                    httpClient.DefaultRequestHeaders.Add("ApiKey", "YOUR_API_KEY");

                    var response = await httpClient.PostAsync(PaymentsUrl, httpContent);

                    if(response.IsSuccessStatusCode)
                    {
                        var contentStream = await response.Content.ReadAsStreamAsync();

                        // A new GUID name keeps concurrent calls from writing to the same file;
                        // nothing here removes the file, so it stays at the path given in QR.
                        string fileName = String.Format("{0}.png", Guid.NewGuid());
                        string filePath = Path.Combine(Path.GetTempPath(), fileName);

                        // The body is buffered in memory and rewound to position zero before
                        // writing; without the rewind the copy would start at the end and write an
                        // empty file.
                        using (var memoryStream = new MemoryStream())
                        {
                            await contentStream.CopyToAsync(memoryStream);
                            memoryStream.Position = 0;

                            using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                            {
                                memoryStream.CopyTo(fileStream);
                            }
                        }

                        responseObj.Success = true;
                        responseObj.QR = filePath;
                        responseObj.Message = "Payment: " + referenceId + "\n" + "QR code generated successfully and saved at " + filePath + ".";
                    }
                    else
                    {
                        responseObj.Success = false;
                        // Only the status code is reported; the response body is not read.
                        responseObj.Message = String.Format("PaparaQR oluşturulamadı. Status Code: {0}", response.StatusCode);
                    }
                }
            }
            catch(Exception ex)
            {
                responseObj.Success = false;
                // Timeouts, network errors and file write errors all end here.
                responseObj.Message = "PaparaQR Hata: " + ex.Message;
            }

            return responseObj;
        }

        #endregion

        #region Validate

        /// <summary>
        /// Asks the service whether the payment is paid. Never throws: Success is true only for a
        /// success status, and any failure comes back with the exception or status code in Message.
        /// </summary>
        public static async Task<PaparaQRResult> Validate(string referenceId)
        {
            PaparaQRResult responseObj = new PaparaQRResult();

            try
            {
                using (var httpClient = new HttpClient())
                {
                    httpClient.Timeout = TimeSpan.FromSeconds(3);
                    httpClient.DefaultRequestHeaders.Add("ApiKey", "YOUR_API_KEY");

                    // The reference id is escaped so that characters such as & or spaces stay
                    // inside the query value; a null id makes EscapeDataString throw
                    // ArgumentNullException, which lands in the catch.
                    var response = await httpClient.GetAsync(PaymentsUrl + "?referenceId=" + Uri.EscapeDataString(referenceId));

                    if(response.IsSuccessStatusCode)
                    {
                        // Success depends only on the HTTP status and the body is never read, so
                        // any 2xx answer counts as paid.
                        responseObj.Success = true;
                        responseObj.Message = "Payment: " + referenceId + "\n" + "Payment is paid.";
                    }
                    else
                    {
                        responseObj.Success = false;
                        responseObj.Message = String.Format("PaparaQR doğrulanamadı. Status Code: {0}", response.StatusCode);
                    }
                }
            }
            catch(Exception ex)
            {
                responseObj.Success = false;
                responseObj.Message = "PaparaQR Hata: " + ex.Message;
            }

            return responseObj;
        }

        #endregion
    }
}
