/*
 * Outcome of a Payment or Validate call; only Payment sets QR, to a file path.
 */
namespace Manager.PaparaQRHandlers
{
    public class PaparaQRResult
    {
        public bool Success { get; set; }

        public string QR { get; set; }

        public string Message { get; set; }
    }
}
