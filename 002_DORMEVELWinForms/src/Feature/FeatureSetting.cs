namespace DORMEVEL.WinForms.Feature
{
    /// <summary>
    /// One row of the Settings submenu, kept in FeatureSettings.xml by FeatureSettingsManager.
    /// </summary>
    public class FeatureSetting
    {
        public string Category { get; set; }
        public string FeatureName { get; set; }
        public string Status { get; set; }
    }
}
