// Stand-in for Windows Firewall, which does not exist under Mono: the NetFwTypeLib interop types that FirewallHelper
// uses and, in place of the HNetCfg.FwPolicy2 and HNetCfg.FWRule COM objects, classes with only the members that
// FirewallHelper and the service call. Each profile's on/off state and the rule list are kept in memory for the life
// of the process (the service is their only user); nothing reaches the system's real packet filter.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace NetFwTypeLib
{
    public enum NET_FW_PROFILE_TYPE2_ { NET_FW_PROFILE2_DOMAIN = 1, NET_FW_PROFILE2_PRIVATE = 2, NET_FW_PROFILE2_PUBLIC = 4 }

    public enum NET_FW_RULE_DIRECTION_ { NET_FW_RULE_DIR_IN = 1, NET_FW_RULE_DIR_OUT = 2 }

    public enum NET_FW_ACTION_ { NET_FW_ACTION_BLOCK = 0, NET_FW_ACTION_ALLOW = 1 }

    public interface INetFwPolicy2
    {
        bool get_FirewallEnabled(NET_FW_PROFILE_TYPE2_ profileType);
        void set_FirewallEnabled(NET_FW_PROFILE_TYPE2_ profileType, bool enabled);
        INetFwRules Rules { get; }
    }

    public interface INetFwRules : IEnumerable
    {
        void Add(INetFwRule rule);
        void Remove(string name);
    }

    public interface INetFwRule
    {
        string Name { get; set; }
        string Description { get; set; }
        string ApplicationName { get; set; }
        NET_FW_RULE_DIRECTION_ Direction { get; set; }
        NET_FW_ACTION_ Action { get; set; }
        bool Enabled { get; set; }
    }

    /// <summary>The firewall policy (HNetCfg.FwPolicy2): every instance sees the one state of this process.</summary>
    public class NetFwPolicy2 : INetFwPolicy2
    {
        static readonly HashSet<NET_FW_PROFILE_TYPE2_> DisabledProfiles = new HashSet<NET_FW_PROFILE_TYPE2_>();
        static readonly NetFwRules AllRules = new NetFwRules();

        public bool get_FirewallEnabled(NET_FW_PROFILE_TYPE2_ profileType)
        {
            lock (DisabledProfiles) return !DisabledProfiles.Contains(profileType);
        }

        public void set_FirewallEnabled(NET_FW_PROFILE_TYPE2_ profileType, bool enabled)
        {
            lock (DisabledProfiles)
            {
                if (enabled) DisabledProfiles.Remove(profileType);
                else DisabledProfiles.Add(profileType);
            }
        }

        public INetFwRules Rules => AllRules;
    }

    public class NetFwRules : INetFwRules
    {
        readonly List<INetFwRule> _rules = new List<INetFwRule>();

        public void Add(INetFwRule rule)
        {
            lock (_rules) _rules.Add(rule);
        }

        /// <summary>Removes the rules of that name; as the firewall's own, it fails when there is none.</summary>
        public void Remove(string name)
        {
            lock (_rules)
            {
                if (_rules.RemoveAll(r => r.Name == name) == 0)
                    throw new COMException("The system cannot find the file specified.", unchecked((int)0x80070002));
            }
        }

        public IEnumerator GetEnumerator()
        {
            lock (_rules) return _rules.ToArray().GetEnumerator();
        }
    }

    /// <summary>A firewall rule (HNetCfg.FWRule).</summary>
    public class NetFwRule : INetFwRule
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string ApplicationName { get; set; }
        public NET_FW_RULE_DIRECTION_ Direction { get; set; }
        public NET_FW_ACTION_ Action { get; set; }
        public bool Enabled { get; set; }
    }
}
