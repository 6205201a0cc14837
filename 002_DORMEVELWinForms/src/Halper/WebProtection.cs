using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DORMEVEL.WinForms.Halper
{
    /// <summary>
    /// Decides whether a URL is allowed from the trusted and blocked host lists it is fed.
    /// An entry also covers its subdomains: "example.com" matches "www.example.com".
    /// </summary>
    public class WebProtection
    {
        private readonly HashSet<string> _trusted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _blocked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public event Action<string> OnAllowed;
        public event Action<string> OnBlocked;
        public event Action<string> OnError;

        public void AddTrusted(string site) => Update(_trusted, site, true);
        public void AddUntrusted(string site) => Update(_blocked, site, true);
        public void RemoveTrusted(string site) => Update(_trusted, site, false);
        public void RemoveUntrusted(string site) => Update(_blocked, site, false);

        /// <summary>
        /// Returns false for a blocked host, true for a trusted or unlisted one. A host on both
        /// lists is blocked. Input that is not a URL raises OnError and returns false.
        /// </summary>
        public Task<bool> ScanUrlAsync(string url)
        {
            try
            {
                string host = GetHost(url);
                if (host == null)
                {
                    OnError?.Invoke("Invalid URL: " + url);
                    return Task.FromResult(false);
                }

                if (Matches(_blocked, host))
                {
                    OnBlocked?.Invoke(url);
                    return Task.FromResult(false);
                }

                OnAllowed?.Invoke(Matches(_trusted, host) ? url + " (trusted)" : url);
                return Task.FromResult(true);
            }
            catch (Exception ex)
            {
                OnError?.Invoke(url + ": " + ex.Message);
                return Task.FromResult(false);
            }
        }

        private static void Update(HashSet<string> set, string site, bool add)
        {
            string host = GetHost(site);
            if (host == null) return;
            if (add) set.Add(host); else set.Remove(host);
        }

        private static bool Matches(HashSet<string> set, string host) =>
            set.Any(d => host.Equals(d, StringComparison.OrdinalIgnoreCase)
                      || host.EndsWith("." + d, StringComparison.OrdinalIgnoreCase));

        // Gives the host of a URL or bare domain ("https://a.com/x" and "a.com" both give
        // "a.com"), or null when there is none.
        private static string GetHost(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return null;
            input = input.Trim();
            if (!input.Contains("://")) input = "http://" + input;
            return Uri.TryCreate(input, UriKind.Absolute, out Uri uri) && !string.IsNullOrEmpty(uri.Host)
                ? uri.Host.TrimEnd('.').ToLowerInvariant()
                : null;
        }
    }
}
