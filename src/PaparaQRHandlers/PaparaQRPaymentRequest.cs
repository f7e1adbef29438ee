/*
 * Holds the fields that Payment serializes to JSON; Amount's backing field starts at zero, so an
 * amount that was never set posts as 0.
 */
namespace Manager.PaparaQRHandlers
{
    public class PaparaQRPaymentRequest
    {
        private decimal _amount = 0;

        public decimal Amount
        {
            get
            {
                return _amount;
            }

            set
            {
                _amount = value;
            }
        }

        public string ReferenceId { get; set; }

        public string OrderDescription { get; set; }
    }
}
