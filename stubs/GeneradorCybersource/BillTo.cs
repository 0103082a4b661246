// A replacement for GeneradorCybersource's bill-to data, written from the callers.

namespace GeneradorCybersource
{
    /// <summary>
    /// The card holder's billing details.
    /// </summary>
    public class BillTo
    {
        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string Street { get; set; }

        public string City { get; set; }

        public string State { get; set; }

        public string PostalCode { get; set; }

        public string Country { get; set; }

        public string Email { get; set; }
    }
}
