namespace Application.Settings
{
    /// <summary>
    /// Options of the document reports.
    /// </summary>
    public class DocsSettings
    {
    }
}
