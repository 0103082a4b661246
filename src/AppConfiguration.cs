namespace Application
{
    /// <summary>
    /// Options of the card-payment gateway.
    /// </summary>
    public class AppConfiguration
    {
        public string CyberSourceAPI { get; set; }
        public string TokenPG { get; set; }
        public string ApiPublicPG { get; set; }
        public string ApiSecretPG { get; set; }
    }
}
