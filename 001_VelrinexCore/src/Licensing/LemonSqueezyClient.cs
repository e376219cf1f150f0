/*
 * Activates, validates and deactivates license keys against a remote license server, and defines
 * the types that carry the results back. Each call posts form-encoded fields to a fixed endpoint
 * through one shared HttpClient, blocks on the async send and read, and parses the JSON reply.
 * Failures are never thrown to the caller: timeouts, network errors and any other exception become
 * a result with an error message, or false for deactivation. The InstanceId returned by Activate
 * is the value Validate and Deactivate send back as instance_id, and LicenseCache has fields for
 * that id, the key, the result data and timestamps.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Velrinex.Core.Licensing
{
    // ── Data models ──────────────────────────────────────────────────

    public class LicenseCache
    {
        public string LicenseKey { get; set; }
        public string InstanceId { get; set; }
        public string InstanceName { get; set; }
        public bool Valid { get; set; }
        public string LicenseStatus { get; set; }
        public int StoreId { get; set; }
        public int ProductId { get; set; }
        public string CustomerEmail { get; set; }
        public DateTime LastValidated { get; set; }
        public DateTime ActivatedAt { get; set; }
    }

    /// <summary>
    /// On failure, Activate sets only Success false and ErrorMessage, so the other fields keep
    /// their defaults (null strings, zero ids).
    /// </summary>
    public class ActivateResult
    {
        public bool Success { get; set; }
        public string InstanceId { get; set; }
        public string LicenseStatus { get; set; }
        public int StoreId { get; set; }
        public int ProductId { get; set; }
        public string CustomerEmail { get; set; }
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// RequestCompleted separates a server answer from a transport or parsing failure: it is true
    /// whenever the JSON was parsed, even if Valid is false, and false with Valid false when the
    /// call threw.
    /// </summary>
    public class ValidateResult
    {
        public bool Valid { get; set; }
        public string LicenseStatus { get; set; }
        public int StoreId { get; set; }
        public int ProductId { get; set; }
        public string CustomerEmail { get; set; }
        public string ErrorMessage { get; set; }
        public bool RequestCompleted { get; set; }
    }

    // ── LemonSqueezy API client ─────────────────────────────────────

    public static class LemonSqueezyClient
    {
        /// <summary>
        /// Shared by all three calls and created once in the static constructor, so every request
        /// uses the same 15-second timeout and JSON Accept header.
        /// </summary>
        private static readonly HttpClient _httpClient;
        private const string BaseUrl = "https://api.lemonsqueezy.com/v1/licenses";

        static LemonSqueezyClient()
        {
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            _httpClient.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        }

        /// <summary>
        /// Posts license_key and instance_name to the activate endpoint; the HTTP status code is
        /// not checked, so a refusal is read from the JSON body like a success.
        /// </summary>
        public static ActivateResult Activate(string licenseKey, string instanceName)
        {
            try
            {
                var content = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("license_key", licenseKey),
                    new KeyValuePair<string, string>("instance_name", instanceName)
                });

                // Task.Run puts the async calls on the thread pool before blocking, so the wait
                // does not depend on the caller's synchronization context.
                var response = System.Threading.Tasks.Task.Run(() => _httpClient.PostAsync($"{BaseUrl}/activate", content)).GetAwaiter().GetResult();
                var json = System.Threading.Tasks.Task.Run(() => response.Content.ReadAsStringAsync()).GetAwaiter().GetResult();
                var jObj = JObject.Parse(json);

                bool activated = jObj.Value<bool?>("activated") ?? false;
                string error = jObj.Value<string>("error");

                // Success requires activated true and no error text; a missing activated flag
                // counts as false, and without error text a generic message is returned.
                if (!activated || !string.IsNullOrEmpty(error))
                {
                    return new ActivateResult
                    {
                        Success = false,
                        ErrorMessage = error ?? "Activation failed. Please check your license key."
                    };
                }

                var licenseKeyObj = jObj["license_key"] as JObject;
                var instanceObj = jObj["instance"] as JObject;
                var metaObj = jObj["meta"] as JObject;

                // Missing nested objects or fields fall back to defaults: empty instance id and
                // email, status "active", and ids of 0.
                return new ActivateResult
                {
                    Success = true,
                    InstanceId = instanceObj?.Value<string>("id") ?? "",
                    LicenseStatus = licenseKeyObj?.Value<string>("status") ?? "active",
                    StoreId = metaObj?.Value<int?>("store_id") ?? 0,
                    ProductId = metaObj?.Value<int?>("product_id") ?? 0,
                    CustomerEmail = metaObj?.Value<string>("customer_email") ?? ""
                };
            }
            catch (TaskCanceledException)
            {
                // An elapsed timeout surfaces as TaskCanceledException; these specific catches
                // come before the general one, which would otherwise take them.
                return new ActivateResult { Success = false, ErrorMessage = "Connection timed out. Please check your internet connection and try again." };
            }
            catch (HttpRequestException)
            {
                return new ActivateResult { Success = false, ErrorMessage = "Could not reach the license server. Please check your internet connection and try again." };
            }
            catch (Exception ex)
            {
                // Covers anything else, such as a body that is not JSON, and appends the exception
                // message.
                return new ActivateResult { Success = false, ErrorMessage = "Activation error: " + ex.Message };
            }
        }

        /// <summary>
        /// Unlike Activate, this returns the parsed fields even when valid is false or an error is
        /// present, passing the error text through, and the status defaults to "unknown".
        /// </summary>
        public static ValidateResult Validate(string licenseKey, string instanceId)
        {
            try
            {
                var content = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("license_key", licenseKey),
                    new KeyValuePair<string, string>("instance_id", instanceId)
                });

                var response = System.Threading.Tasks.Task.Run(() => _httpClient.PostAsync($"{BaseUrl}/validate", content)).GetAwaiter().GetResult();
                var json = System.Threading.Tasks.Task.Run(() => response.Content.ReadAsStringAsync()).GetAwaiter().GetResult();
                var jObj = JObject.Parse(json);

                bool valid = jObj.Value<bool?>("valid") ?? false;
                string error = jObj.Value<string>("error");
                var licenseKeyObj = jObj["license_key"] as JObject;
                var metaObj = jObj["meta"] as JObject;

                return new ValidateResult
                {
                    RequestCompleted = true,
                    Valid = valid,
                    LicenseStatus = licenseKeyObj?.Value<string>("status") ?? "unknown",
                    StoreId = metaObj?.Value<int?>("store_id") ?? 0,
                    ProductId = metaObj?.Value<int?>("product_id") ?? 0,
                    CustomerEmail = metaObj?.Value<string>("customer_email") ?? "",
                    ErrorMessage = error
                };
            }
            catch (TaskCanceledException)
            {
                // RequestCompleted false tells the caller that no server answer arrived, as
                // opposed to a license the server rejected.
                return new ValidateResult { RequestCompleted = false, Valid = false, ErrorMessage = "Connection timed out." };
            }
            catch (HttpRequestException)
            {
                return new ValidateResult { RequestCompleted = false, Valid = false, ErrorMessage = "Could not reach the license server." };
            }
            catch (Exception ex)
            {
                return new ValidateResult { RequestCompleted = false, Valid = false, ErrorMessage = "Validation error: " + ex.Message };
            }
        }

        /// <summary>
        /// Returns the deactivated flag from the reply, or false when it is absent; every
        /// exception, including timeouts, becomes false, so callers cannot tell a network failure
        /// from a refused deactivation.
        /// </summary>
        public static bool Deactivate(string licenseKey, string instanceId)
        {
            try
            {
                var content = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("license_key", licenseKey),
                    new KeyValuePair<string, string>("instance_id", instanceId)
                });

                var response = System.Threading.Tasks.Task.Run(() => _httpClient.PostAsync($"{BaseUrl}/deactivate", content)).GetAwaiter().GetResult();
                var json = System.Threading.Tasks.Task.Run(() => response.Content.ReadAsStringAsync()).GetAwaiter().GetResult();
                var jObj = JObject.Parse(json);

                return jObj.Value<bool?>("deactivated") ?? false;
            }
            catch
            {
                return false;
            }
        }
    }
}
