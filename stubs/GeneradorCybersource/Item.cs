// A replacement for GeneradorCybersource's charged item, written from the callers.

namespace GeneradorCybersource
{
    /// <summary>
    /// One line of the charge.
    /// </summary>
    public class Item
    {
        public int Id { get; set; }

        public int Quantity { get; set; }

        public decimal Price { get; set; }
    }
}
