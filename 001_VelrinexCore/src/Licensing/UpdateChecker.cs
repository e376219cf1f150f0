/*
 * Compares the version of the executing assembly with a version published as JSON at a fixed
 * address. It records whether the published version is newer, along with its download link and
 * release notes, for callers to read through the locked properties. CheckForUpdates drives the
 * work: it limits itself to one attempt per 24 hours, gets the data through FetchVersionInfo and
 * ParseVersion, and takes the lock only to write the results. A failure at any step leaves earlier
 * results in place and raises nothing.
 */
using System;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Velrinex.Core.Licensing
{
    public sealed class UpdateChecker
    {
        private const string VERSION_CHECK_URL = "https://downloads.example/version.json";
        private const int CHECK_INTERVAL_HOURS = 24;

        private static readonly Lazy<UpdateChecker> _instance =
            new Lazy<UpdateChecker>(() => new UpdateChecker());

        public static UpdateChecker Instance { get { return _instance.Value; } }

        private DateTime _lastChecked = DateTime.MinValue;
        private bool _updateAvailable;
        private string _latestVersion;
        private string _downloadUrl;
        private string _releaseNotes;
        private readonly object _lock = new object();
        private bool _hasChecked;

        private UpdateChecker()
        {
        }

        public bool UpdateAvailable
        {
            get { lock (_lock) { return _updateAvailable; } }
        }

        public string LatestVersion
        {
            get { lock (_lock) { return _latestVersion; } }
        }

        public string DownloadUrl
        {
            get { lock (_lock) { return _downloadUrl; } }
        }

        public string ReleaseNotes
        {
            get { lock (_lock) { return _releaseNotes; } }
        }

        public void CheckForUpdates()
        {
            try
            {
                // Don't check more than once per 24 hours
                if (_hasChecked && (DateTime.UtcNow - _lastChecked).TotalHours < CHECK_INTERVAL_HOURS)
                    return;

                // The time is recorded before the request, so a failed check still counts toward
                // the 24-hour limit and is not retried sooner.
                _lastChecked = DateTime.UtcNow;
                _hasChecked = true;

                var currentVersion = GetCurrentVersion();
                if (currentVersion == null)
                    return;

                var versionInfo = FetchVersionInfo();
                if (versionInfo == null)
                    return;

                var latestVersion = ParseVersion(versionInfo.Version);
                if (latestVersion == null)
                    return;

                lock (_lock)
                {
                    if (latestVersion > currentVersion)
                    {
                        _updateAvailable = true;
                        _latestVersion = versionInfo.Version;
                        _downloadUrl = versionInfo.DownloadUrl;
                        _releaseNotes = versionInfo.ReleaseNotes;
                    }
                    else
                    {
                        // Only the flag is cleared; the version, link and notes from an earlier
                        // newer result stay readable.
                        _updateAvailable = false;
                    }
                }
            }
            catch (Exception)
            {
                // Silent fail - don't disrupt user experience
            }
        }

        private Version GetCurrentVersion()
        {
            try
            {
                // Get the version from the executing assembly
                var assembly = Assembly.GetExecutingAssembly();
                // This is the assembly containing this class, which need not be the application's
                // entry assembly.
                var version = assembly.GetName().Version;
                return version;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null for blank or unparsable text such as "v1.2", which ends the check without
        /// an update.
        /// </summary>
        private Version ParseVersion(string versionString)
        {
            if (string.IsNullOrWhiteSpace(versionString))
                return null;

            Version version;
            if (Version.TryParse(versionString, out version))
                return version;

            return null;
        }

        private VersionInfo FetchVersionInfo()
        {
            try
            {
                using (var client = new HttpClient())
                {
                    // A timeout throws, and the catch below turns it into a null result.
                    client.Timeout = TimeSpan.FromSeconds(10);

                    // Task.Run makes the continuations run on the thread pool rather than on the
                    // caller's synchronization context, which GetResult blocks here.
                    var response = Task.Run(() => client.GetAsync(VERSION_CHECK_URL)).GetAwaiter().GetResult();

                    if (!response.IsSuccessStatusCode)
                        return null;

                    var json = Task.Run(() => response.Content.ReadAsStringAsync()).GetAwaiter().GetResult();
                    // Throws for anything but a JSON object, which gives null. Missing keys become
                    // empty strings, and an empty version then fails ParseVersion.
                    var data = JObject.Parse(json);

                    return new VersionInfo
                    {
                        Version = data.Value<string>("version") ?? "",
                        DownloadUrl = data.Value<string>("downloadUrl") ?? "",
                        ReleaseNotes = data.Value<string>("releaseNotes") ?? ""
                    };
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Holds the three strings read from the JSON; none is null after FetchVersionInfo.
        /// </summary>
        private class VersionInfo
        {
            public string Version { get; set; }
            public string DownloadUrl { get; set; }
            public string ReleaseNotes { get; set; }
        }
    }
}
