/*
 * Decides whether the application is licensed, using a locally stored licence record and, once
 * that record is old enough, a check through LemonSqueezyClient. Callers can also activate,
 * deactivate or force revalidation of a key. Every path ends in SetState, which replaces the
 * licensed flag, the record and the status text together. A successful Activate, every Deactivate
 * and a completed ForceRevalidate then notify subscribers through LicenseStateChanged. Initialize
 * runs its checks once, until Deactivate clears the flag. SaveCache writes the record, LoadCache
 * reads it, and a record that fails any check is removed by DeleteCache.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace Velrinex.Core.Licensing
{
    /// <summary>
    /// Process-wide singleton holding the licence state. Reads and SetState go through _lock. The
    /// stored licence is JSON encrypted with DPAPI for the current Windows user in
    /// %AppData%\Velrinex\license.dat, so another user's profile cannot decrypt it.
    /// </summary>
    public sealed class LicenseManager
    {
        /// <summary>
        /// Store id that the record and every service response must match; a mismatch deletes the
        /// record in Initialize and rejects the key in Activate.
        /// </summary>
        private const int EXPECTED_STORE_ID = 0; // placeholder: licence service store id
        /// <summary>
        /// Age in days below which Initialize trusts the stored record without contacting the
        /// service.
        /// </summary>
        private const int VALIDATION_INTERVAL_DAYS = 7;
        private const int GRACE_PERIOD_DAYS = 3;
        /// <summary>
        /// If the service cannot be reached, a record validated between 7 and just under 10 days
        /// ago still counts as licensed.
        /// </summary>
        private const int MAX_OFFLINE_DAYS = 10;

        /// <summary>
        /// With the default Lazy mode only one thread runs the factory, and every access to
        /// Instance returns that one object.
        /// </summary>
        private static readonly Lazy<LicenseManager> _instance =
            new Lazy<LicenseManager>(() => new LicenseManager());

        public static LicenseManager Instance { get { return _instance.Value; } }

        private string _statusText = "Unlicensed";
        private readonly object _lock = new object();
        /// <summary>
        /// Null after any unlicensed state except the offline-limit case in Initialize, which keeps
        /// the record so ForceRevalidate still has a key to send.
        /// </summary>
        private LicenseCache _cache;
        private bool _isLicensed;
        /// <summary>
        /// Set before any check runs, so repeated Initialize calls return at once; only Deactivate
        /// clears it.
        /// </summary>
        private bool _initialized;

        public bool IsLicensed
        {
            get { lock (_lock) { return _isLicensed; } }
            private set { lock (_lock) { _isLicensed = value; } }
        }

        public string StatusText
        {
            get { lock (_lock) { return _statusText; } }
            private set { lock (_lock) { _statusText = value; } }
        }

        /// <summary>
        /// Returns the stored object itself, so callers see field changes that ForceRevalidate
        /// makes to it.
        /// </summary>
        public LicenseCache CachedLicense
        {
            get { lock (_lock) { return _cache; } }
        }

        public event Action LicenseStateChanged;

        private static string CachePath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Velrinex", "license.dat");
            }
        }

        private LicenseManager()
        {
        }

        /// <summary>
        /// Order of decisions: with no readable record or a wrong store id, the state is
        /// unlicensed. A record younger than 7 days is used as it stands, if it is valid and
        /// active. An older record is checked with the service, and only a request that did not
        /// complete falls back to the offline window.
        /// </summary>
        public void Initialize()
        {
            if (_initialized)
                return;

            _initialized = true;

            var cache = LoadCache();

            if (cache == null)
            {
                SetState(false, null, "Unlicensed");
                return;
            }

            if (cache.StoreId != EXPECTED_STORE_ID)
            {
                DeleteCache();
                SetState(false, null, "Unlicensed");
                return;
            }

            // If LastValidated lies in the future this value is negative and the record counts as
            // fresh.
            var daysSinceValidation = (DateTime.UtcNow - cache.LastValidated).TotalDays;

            if (daysSinceValidation < VALIDATION_INTERVAL_DAYS)
            {
                if (cache.Valid && cache.LicenseStatus == "active")
                {
                    SetState(true, cache, "Licensed");
                }
                else
                {
                    DeleteCache();
                    SetState(false, null, "Unlicensed");
                }
                return;
            }

            // Reached only when the record is at least 7 days old.
            var result = LemonSqueezyClient.Validate(cache.LicenseKey, cache.InstanceId);

            if (result.RequestCompleted)
            {
                if (result.Valid && result.StoreId == EXPECTED_STORE_ID && result.LicenseStatus == "active")
                {
                    cache.LastValidated = DateTime.UtcNow;
                    cache.LicenseStatus = result.LicenseStatus;
                    cache.Valid = true;
                    SaveCache(cache);
                    SetState(true, cache, "Licensed");
                }
                else
                {
                    DeleteCache();
                    SetState(false, null, "Unlicensed");
                }
                return;
            }

            if (daysSinceValidation < MAX_OFFLINE_DAYS)
            {
                // Example: validated 8.3 days ago with no connection gives Ceiling(10 - 8.3) =
                // Ceiling(1.7) = 2, shown as "Grace period (2 days left)".
                var daysLeft = (int)Math.Ceiling(MAX_OFFLINE_DAYS - daysSinceValidation);
                SetState(true, cache, string.Format("Grace period ({0} day{1} left)", daysLeft, daysLeft != 1 ? "s" : ""));
                return;
            }

            // The record is kept in state even though unlicensed, so a later ForceRevalidate can
            // retry without re-entering the key.
            SetState(false, cache, "Unlicensed — please connect to the internet to revalidate");
        }

        /// <summary>
        /// Sends the trimmed key with the machine name as instance name. A failed result is
        /// returned unchanged, and a store id mismatch returns a new failure without saving
        /// anything.
        /// </summary>
        public ActivateResult Activate(string licenseKey)
        {
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                return new ActivateResult { Success = false, ErrorMessage = "Please enter a license key." };
            }

            var machineName = Environment.MachineName;
            var result = LemonSqueezyClient.Activate(licenseKey.Trim(), machineName);

            if (!result.Success)
                return result;

            if (result.StoreId != EXPECTED_STORE_ID)
            {
                return new ActivateResult
                {
                    Success = false,
                    ErrorMessage = "This license key is not valid for Velrinex."
                };
            }

            var cache = new LicenseCache
            {
                LicenseKey = licenseKey.Trim(),
                InstanceId = result.InstanceId,
                InstanceName = machineName,
                Valid = true,
                LicenseStatus = result.LicenseStatus ?? "active",
                StoreId = result.StoreId,
                ProductId = result.ProductId,
                CustomerEmail = result.CustomerEmail ?? "",
                LastValidated = DateTime.UtcNow,
                ActivatedAt = DateTime.UtcNow
            };

            // State is set before the event is raised, so handlers that read Instance see the new
            // licence.
            SaveCache(cache);
            SetState(true, cache, "Licensed");
            RaiseLicenseStateChanged();

            return result;
        }

        /// <summary>
        /// The service is told only when both key and instance id are present, and its answer is
        /// ignored. The local record is removed and the state cleared in every case.
        /// </summary>
        public bool Deactivate()
        {
            var currentCache = _cache;
            if (currentCache != null && !string.IsNullOrEmpty(currentCache.LicenseKey) && !string.IsNullOrEmpty(currentCache.InstanceId))
            {
                LemonSqueezyClient.Deactivate(currentCache.LicenseKey, currentCache.InstanceId);
            }

            DeleteCache();
            SetState(false, null, "Unlicensed");
            // Lets a later Initialize run its checks again instead of returning at once.
            _initialized = false;
            RaiseLicenseStateChanged();
            return true;
        }

        /// <summary>
        /// Skips the 7-day window and asks the service directly. When the request does not
        /// complete, the state and record stay unchanged and no event is raised.
        /// </summary>
        public ValidateResult ForceRevalidate()
        {
            var cache = _cache;
            if (cache == null || string.IsNullOrEmpty(cache.LicenseKey) || string.IsNullOrEmpty(cache.InstanceId))
            {
                // RequestCompleted is true here so callers treat this as a definite answer rather
                // than a connection failure.
                return new ValidateResult { RequestCompleted = true, Valid = false, ErrorMessage = "No active license to validate." };
            }

            var result = LemonSqueezyClient.Validate(cache.LicenseKey, cache.InstanceId);

            if (result.RequestCompleted)
            {
                if (result.Valid && result.StoreId == EXPECTED_STORE_ID && result.LicenseStatus == "active")
                {
                    cache.LastValidated = DateTime.UtcNow;
                    cache.LicenseStatus = result.LicenseStatus;
                    cache.Valid = true;
                    SaveCache(cache);
                    SetState(true, cache, "Licensed");
                }
                else
                {
                    DeleteCache();
                    SetState(false, null, "Unlicensed");
                }
                RaiseLicenseStateChanged();
            }

            return result;
        }

        /// <summary>
        /// All three fields change inside one lock, so no property read runs between the writes.
        /// </summary>
        private void SetState(bool isLicensed, LicenseCache cache, string statusText)
        {
            lock (_lock)
            {
                _isLicensed = isLicensed;
                _cache = cache;
                _statusText = statusText;
            }
        }

        private void RaiseLicenseStateChanged()
        {
            try
            {
                LicenseStateChanged?.Invoke();
            }
            catch (Exception)
            {
                // Don't let event handler exceptions crash the license manager
            }
        }

        private void SaveCache(LicenseCache cache)
        {
            try
            {
                var json = JsonConvert.SerializeObject(cache, Formatting.None);
                var plainBytes = Encoding.UTF8.GetBytes(json);
                // No extra entropy is passed, so decryption needs only the same Windows user
                // account.
                var encryptedBytes = ProtectedData.Protect(plainBytes, null, DataProtectionScope.CurrentUser);

                var dir = Path.GetDirectoryName(CachePath);
                // Creates the Velrinex folder on the first save.
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // Replaces the whole file; any failure is swallowed, so the caller's SetState
                // still runs and memory can differ from disk.
                File.WriteAllBytes(CachePath, encryptedBytes);
            }
            catch (Exception)
            {
            }
        }

        private LicenseCache LoadCache()
        {
            try
            {
                if (!File.Exists(CachePath))
                    return null;

                var encryptedBytes = File.ReadAllBytes(CachePath);
                // Throws CryptographicException for a file from another user or a damaged file;
                // that file is then deleted so later starts do not retry it.
                var plainBytes = ProtectedData.Unprotect(encryptedBytes, null, DataProtectionScope.CurrentUser);
                var json = Encoding.UTF8.GetString(plainBytes);
                // JSON text of null deserializes to null, which callers treat as no record.
                return JsonConvert.DeserializeObject<LicenseCache>(json);
            }
            catch (CryptographicException)
            {
                DeleteCache();
                return null;
            }
            catch (Exception)
            {
                // Other errors, such as a locked file, leave the file in place.
                return null;
            }
        }

        private void DeleteCache()
        {
            try
            {
                if (File.Exists(CachePath))
                {
                    File.Delete(CachePath);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
