namespace Application.Settings
{
    /// <summary>
    /// Settings read where no options object can be handed in, such as the Moodle client. The
    /// caller sets Current at start.
    /// </summary>
    public class AppSettings
    {
        public static AppSettings Current { get; set; }

        public string SiteUrl { get; set; }
        public string TokenMoodle { get; set; }
        public string DefaultPassword { get; set; }
    }
}
