namespace DORMEVEL.WinForms
{
    // Represents one rule row for the UI
    internal class FirewallRuleModel
    {
        /// <summary>
        /// Plain data for one UI row. Action is display text, not the firewall action enum.
        /// </summary>
        public string Name { get; set; }
        public string Action { get; set; }
    }
}
