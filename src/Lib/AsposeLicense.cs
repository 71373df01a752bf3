namespace Lib
{
    /// <summary>
    /// Licence text for the mail and imaging libraries. The project ships no licence.
    /// </summary>
    public static class AsposeLicense
    {
        public static string Get()
        {
            return string.Empty;
        }
    }
}
