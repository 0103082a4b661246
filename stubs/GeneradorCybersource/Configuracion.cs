// A replacement for GeneradorCybersource's request settings, written from the callers.

namespace GeneradorCybersource
{
    /// <summary>
    /// Merchant and transaction settings of a charge.
    /// </summary>
    public class Configuracion
    {
        public string Username { get; set; }

        public string Password { get; set; }

        public string Version { get; set; }

        public string ReferenceCode { get; set; }

        public string Currency { get; set; }

        public string Amount { get; set; }

        public string PaySubscriptionCreateService { get; set; }

        public string RecurringSubscriptionInfo { get; set; }

        public string FingerPrint { get; set; }
    }
}
