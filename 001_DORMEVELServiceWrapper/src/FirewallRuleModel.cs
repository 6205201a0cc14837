/*
 * Plain data holder with two settable strings, Name and Action, neither checked.
 */
namespace DORMEVEL.ServiceWrapper
{
    internal class FirewallRuleModel
    {
        public string Name { get; set; }
        public string Action { get; set; }
    }
}
