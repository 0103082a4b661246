// A replacement for GeneradorCybersource's card data, written from the callers.

namespace GeneradorCybersource
{
    /// <summary>
    /// The card to charge.
    /// </summary>
    public class Card
    {
        public string AccountNumber { get; set; }

        public int CCVNumber { get; set; }

        public string ExpirationMonth { get; set; }

        public string ExpirationYear { get; set; }

        /// <summary>
        /// Brand code as given by <see cref="Generador.getCardType"/>.
        /// </summary>
        public string CardType { get; set; }
    }
}
