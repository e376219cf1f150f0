/*
 * Sends one deck-review or connectivity-test prompt to Anthropic (single message or Message
 * Batches), the OpenAI Responses API, Gemini generateContent, or a local OpenAI-compatible chat
 * server, and folds each reply into one provider-neutral outcome. The public entry points check
 * the settings, then ExecuteCall dispatches on settings.Provider to a provider method. Each
 * provider method builds a JSON body, sends it through SendWithRetry, and reads text, token usage
 * and stop reason with its own extractors. All traffic shares the one static HttpClient built in
 * the static constructor; per-request deadlines come from settings.TimeoutSeconds. On a 400, the
 * Anthropic and OpenAI paths resend once per optional feature after removing the feature the error
 * body names, and the local path steps down to weaker structured-output modes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Velrinex.Core.AI
{
    /// <summary>
    /// All members are static; the only state shared between calls is _httpClient and the
    /// constants, and every call builds its own request bodies and result objects.
    /// </summary>
    public static class AiProviderClient
    {
        /// <summary>
        /// Batch status and cancel URLs are built by appending the batch id, and "/cancel" for
        /// cancel, to AnthropicBatchUrl; the results URL is taken from the batch replies instead.
        /// </summary>
        private const string AnthropicUrl = "https://api.anthropic.com/v1/messages";
        private const string AnthropicBatchUrl = "https://api.anthropic.com/v1/messages/batches";
        /// <summary>
        /// Sent as the anthropic-version header on every Anthropic request, including batch submit,
        /// poll, results and cancel.
        /// </summary>
        private const string AnthropicVersion = "2023-06-01";
        /// <summary>
        /// These beta flags go into the anthropic-beta header only when the advisor tool or fast
        /// mode is in use; the batch requests always pass false for fast mode.
        /// </summary>
        private const string AdvisorBetaHeader = "advisor-tool-2026-03-01";
        private const string FastModeBetaHeader = "fast-mode-2026-02-01";
        /// <summary>
        /// Upper bound on how long CallAnthropicBatch keeps polling; the stopwatch starts after
        /// submission succeeds, so submission time is not counted.
        /// </summary>
        private static readonly TimeSpan BatchWaitLimit = TimeSpan.FromMinutes(75);
        private const string OpenAIUrl = "https://api.openai.com/v1/chat/completions";
        /// <summary>
        /// Endpoint that CallOpenAIResponses posts to for every OpenAI call.
        /// </summary>
        private const string OpenAIResponsesUrl = "https://api.openai.com/v1/responses";
        /// <summary>
        /// The {0} slot receives the URL-escaped Gemini model name; the API key travels in a
        /// header, not in the query string.
        /// </summary>
        private const string GeminiUrlFormat = "https://generativelanguage.googleapis.com/v1beta/models/{0}:generateContent";
        /// <summary>
        /// One client reused by every request in this class, including the batch cancel, so
        /// connections and proxy settings are shared instead of creating a handler per call.
        /// </summary>
        private static readonly HttpClient _httpClient;

        /// <summary>
        /// Runs once before first use: it adjusts TLS, wires up the system proxy, and only then
        /// creates _httpClient, so every later request inherits both settings.
        /// </summary>
        static AiProviderClient()
        {
            // Newer .NET Framework targets negotiate TLS 1.2 automatically; older ones can
            // fall back to TLS 1.0. Explicitly enable TLS 1.2 so the API stays reachable on
            // machines whose default protocols were not updated.
            try
            {
                // The |= keeps whatever protocols were already enabled and only adds TLS 1.2.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            }
            catch (Exception)
            {
                // ignore - environments without Tls12 defined
            }

            // The handler is owned by _httpClient for the lifetime of the process and is never
            // disposed separately.
            var handler = new HttpClientHandler();
            try
            {
                handler.UseProxy = true;
                // Uses the operating system's proxy configuration and passes the logged-on user's
                // default credentials to it, so an authenticating proxy can be used without
                // separate settings.
                IWebProxy proxy = WebRequest.GetSystemWebProxy();
                if (proxy != null)
                {
                    proxy.Credentials = CredentialCache.DefaultCredentials;
                    handler.Proxy = proxy;
                }
            }
            catch (Exception)
            {
                // ignore - fall back to the default proxy settings
            }

            // The client timeout is disabled because SendWithRetry sets a per-attempt deadline
            // from settings.TimeoutSeconds through a linked token; a fixed client timeout would
            // cut off requests independently of that setting.
            _httpClient = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        }

        // Structured-output mode a provider request may ask for.
        private enum StructuredOutputKind
        {
            None,
            /// <summary>
            /// Review makes OpenAI request the deck_review schema, Gemini request application/json,
            /// and the local path pick a structured mode; None, used by the connectivity test, adds
            /// no format constraint anywhere.
            /// </summary>
            Review
        }

        /// <summary>
        /// Provider-neutral result of one call. Success is set only after a reply has been parsed,
        /// and the failure paths set ErrorMessage. Text and RawBody default to empty strings, so
        /// RunReview can fall back to RawBody without a null check.
        /// </summary>
        private class ProviderCallOutcome
        {
            public bool Success { get; set; }
            public string ErrorMessage { get; set; }
            public string Text { get; set; } = "";
            public AiUsage Usage { get; set; } = new AiUsage();
            /// <summary>
            /// Holds the last HTTP body seen, error bodies included, so a failed or unreadable
            /// reply can still be shown as raw output.
            /// </summary>
            public string RawBody { get; set; } = "";
            /// <summary>
            /// Stop or finish reason copied verbatim from the provider; it stays empty when the
            /// provider gave none, when the call failed, and on the batch path.
            /// </summary>
            public string StopReason { get; set; } = "";

            // Generalized across providers: Anthropic "max_tokens", OpenAI "length",
            // Gemini "MAX_TOKENS". The ANSWER ran out of tokens.
            public bool Truncated => string.Equals(StopReason, "length", StringComparison.OrdinalIgnoreCase)
                                     || string.Equals(StopReason, "max_tokens", StringComparison.OrdinalIgnoreCase)
                                     || string.Equals(StopReason, "max_output_tokens", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Completed means an HTTP response arrived with any status, 4xx and 5xx included. It is
        /// false only when no usable response was obtained, and then ErrorMessage says why.
        /// StatusCode stays 0 unless the failure happened while reading the body.
        /// </summary>
        private class HttpCallResult
        {
            public bool Completed { get; set; }
            public int StatusCode { get; set; }
            public string Body { get; set; } = "";
            public string ErrorMessage { get; set; }
        }

        /// <summary>
        /// Overload without a status callback, so progress messages from advisor turns and batch
        /// polling are dropped.
        /// </summary>
        public static AiReviewResponse RunReview(
            AiReviewSettings settings,
            string systemPrompt,
            string deckContent,
            string instructions,
            CancellationToken cancellationToken)
        {
            return RunReview(settings, systemPrompt, deckContent, instructions, cancellationToken, null);
        }

        /// <summary>
        /// Runs one deck review and always returns a response instead of throwing: missing
        /// settings, an unconfigured provider, transport errors, non-2xx statuses and exceptions
        /// inside the try all end in ErrorMessage. Success only means text arrived and was parsed;
        /// a truncated or unexpectedly formatted reply can still be a success with an explanatory
        /// ErrorMessage.
        /// </summary>
        public static AiReviewResponse RunReview(
            AiReviewSettings settings,
            string systemPrompt,
            string deckContent,
            string instructions,
            CancellationToken cancellationToken,
            Action<string> statusCallback)
        {
            // RawText starts empty so the early returns never hand back null.
            var response = new AiReviewResponse { RawText = "" };

            if (settings == null)
            {
                response.ErrorMessage = "AI review settings are missing.";
                return response;
            }

            // Set before the configuration check, so even the not-configured response names the
            // model.
            response.ModelUsed = settings.ActiveModel;

            if (!settings.IsConfigured)
            {
                response.ErrorMessage = BuildNotConfiguredMessage(settings);
                return response;
            }

            // The advisor hint is added only for Anthropic, which matches CallAnthropic, the only
            // path that attaches the advisor tool to the request.
            if (settings.Provider == AiProvider.Anthropic && settings.UseAdvisor)
            {
                instructions += "\nA senior advisor model is available as the 'advisor' tool. Consult it sparingly - "
                              + "only for genuinely difficult cross-slide numeric reconciliations or borderline "
                              + "judgment calls - and fold its answer into your findings.";
            }

            var stopwatch = Stopwatch.StartNew();
            try
            {
                // The budget is resolved once and used three times: as the request cap, as
                // OutputBudget, and in BuildEmptyResponseMessage, so the messages quote the exact
                // cap that was sent.
                int budget = EffectiveOutputBudget(settings, settings.Effort);
                // Arguments: caching on, Review structured output, review-only features (service
                // tier, fast mode, advisor, batch) allowed, and no effort override, so
                // settings.Effort applies.
                ProviderCallOutcome outcome = ExecuteCall(settings, systemPrompt, deckContent, instructions,
                    budget, true, StructuredOutputKind.Review, true, null, cancellationToken, statusCallback);
                response.Usage = outcome.Usage ?? new AiUsage();
                // When the provider text is empty the raw HTTP body is shown instead, so the user
                // can see what actually came back.
                response.RawText = string.IsNullOrEmpty(outcome.Text) ? (outcome.RawBody ?? "") : outcome.Text;
                response.OutputBudget = budget;
                response.Truncated = outcome.Truncated;
                // Three cases: a failed call keeps the provider method's message, a successful
                // call with blank text gets an explanation from BuildEmptyResponseMessage, and
                // anything else is parsed into findings.
                if (!outcome.Success)
                {
                    response.ErrorMessage = outcome.ErrorMessage;
                }
                else if (string.IsNullOrWhiteSpace(outcome.Text))
                {
                    response.ErrorMessage = BuildEmptyResponseMessage(settings, outcome, budget);
                }
                else
                {
                    response.Success = true;
                    response.Findings = AiReviewParser.ParseFindings(outcome.Text);
                    if (outcome.Truncated)
                    {
                        // Honest degradation: the model hit its token ceiling. We do not
                        // silently re-spend the user's tokens on an automatic retry.
                        response.ReviewComplete = false;
                        // The wording depends on whether anything survived the cut: zero parsed
                        // findings means nothing is readable, while one or more are presented as
                        // partial.
                        response.ErrorMessage = response.Findings.Count == 0
                            ? "The model reached the selected reasoning-and-answer token limit before finishing, so no findings could be read. Raise the token limit or lower the reasoning level in Settings."
                            : "The model reached the selected reasoning-and-answer token limit. The findings shown are partial; Velrinex did not automatically spend more tokens or retry the review.";
                    }
                    else if (response.Findings.Count == 0 && outcome.Text.IndexOf("\"findings\"", StringComparison.Ordinal) < 0)
                    {
                        // Reached only when nothing parsed and the text lacks the literal
                        // "findings" key, so a well-formed empty list such as {"findings": []} is
                        // not flagged, while prose or other JSON is.
                        response.ErrorMessage = "The model returned an unexpected format; see raw output.";
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception thrown inside the try becomes a failed response; Findings and
                // Usage are backfilled so callers can read them without null checks.
                response.Success = false;
                response.ErrorMessage = "AI review failed: " + ex.Message;
                if (response.Findings == null) response.Findings = new List<AiReviewFinding>();
                if (response.Usage == null) response.Usage = new AiUsage();
            }
            finally
            {
                // Duration covers the whole call, including retries, back-off waits and batch
                // polling. The early returns above skip it and leave DurationSeconds at its
                // default.
                stopwatch.Stop();
                response.DurationSeconds = stopwatch.Elapsed.TotalSeconds;
            }

            return response;
        }

        /// <summary>
        /// Delegates to AiRequestOptions with the provider, the user's max-output setting, the
        /// effort level and the model's own output ceiling; the rule that combines them is not in
        /// this class.
        /// </summary>
        private static int EffectiveOutputBudget(AiReviewSettings settings, AiReviewEffort effort)
        {
            return AiRequestOptions.EffectiveOutputBudget(
                settings.Provider,
                settings.MaxOutputTokens,
                effort,
                AiRequestOptions.MaxOutputTokensFor(settings.Provider, settings.ActiveModel));
        }

        /// <summary>
        /// Chooses between two messages for a successful call that produced no text. Example:
        /// budget 8000 with 7970 reasoning tokens gives 7970 &gt;= 7968, so reasoning is blamed for
        /// using the budget; 5000 reasoning tokens with no truncation gives the generic
        /// empty-response message instead.
        /// </summary>
        private static string BuildEmptyResponseMessage(AiReviewSettings settings, ProviderCallOutcome outcome, int budget)
        {
            AiUsage u = outcome.Usage ?? new AiUsage();
            if (outcome.Truncated
                || (u.ReasoningTokens > 0 && u.ReasoningTokens >= budget - 32))
            {
                // N0 under the invariant culture groups thousands with commas, so a budget of 8000
                // prints as 8,000.
                return string.Format(CultureInfo.InvariantCulture,
                    "{0} used its entire {1:N0}-token output budget on reasoning and returned no answer{2}. Lower the reasoning level or raise Max output tokens in Settings.",
                    settings.ActiveModel,
                    budget,
                    u.ReasoningTokens > 0
                        ? string.Format(CultureInfo.InvariantCulture, " ({0:N0} reasoning tokens)", u.ReasoningTokens)
                        : "");
            }
            return string.Format(CultureInfo.InvariantCulture,
                "{0} returned an empty response. Try re-running, or select a different model in Settings.",
                settings.ActiveModel);
        }

        // ------------------------------------------------------------------
        // Connectivity test
        // ------------------------------------------------------------------

        public static AiTestResult TestConnection(AiReviewSettings settings)
        {
            // Same pre-checks as RunReview, reported as an AiTestResult; the try below also turns
            // any exception into a result, so this method does not throw.
            if (settings == null) return new AiTestResult { Success = false, Message = "AI review settings are missing." };
            if (!settings.IsConfigured) return new AiTestResult { Success = false, Message = BuildNotConfiguredMessage(settings) };

            var stopwatch = Stopwatch.StartNew();
            // CancellationToken.None is passed, so only the per-attempt timeout in SendWithRetry
            // can end a hung test.
            try
            {
                // A minimal ping: a 16-token answer, no cache, no structured output and
                // none of the review-only features.
                ProviderCallOutcome outcome = ExecuteCall(settings, "You are a connectivity test.",
                    null, "Reply with exactly: OK", 16, false, StructuredOutputKind.None, false, null,
                    CancellationToken.None, null);
                // Elapsed time appears only in the success message, with one decimal place; for
                // example 1.234 seconds prints as 1.2s.
                stopwatch.Stop();
                if (outcome.Success)
                {
                    return new AiTestResult
                    {
                        Success = true,
                        Message = string.Format(CultureInfo.InvariantCulture, "Connected to {0} ({1:0.0}s).",
                            settings.ActiveModel, stopwatch.Elapsed.TotalSeconds)
                    };
                }
                return new AiTestResult { Success = false, Message = outcome.ErrorMessage };
            }
            catch (Exception ex)
            {
                return new AiTestResult { Success = false, Message = "Connection test failed: " + ex.Message };
            }
        }

        // ------------------------------------------------------------------
        // Provider dispatch
        // ------------------------------------------------------------------

        private static ProviderCallOutcome ExecuteCall(AiReviewSettings settings, string systemPrompt,
            string deckContent, string instructions, int maxTokens, bool useCache,
            StructuredOutputKind outputKind, bool allowReviewFeatures, AiReviewEffort? effortOverride,
            CancellationToken cancellationToken, Action<string> statusCallback)
        {
            // An explicit effort override wins, otherwise the user's setting applies; both
            // RunReview and TestConnection pass null.
            AiReviewEffort effort = effortOverride ?? settings.Effort;
            // Anthropic is the default branch, so any provider value not listed here is sent to
            // Anthropic.
            switch (settings.Provider)
            {
                case AiProvider.OpenAI:
                    {
                        // The service tier comes from the processing mode only for review calls;
                        // the connectivity test always sends without a tier.
                        var tier = allowReviewFeatures ? AiRequestOptions.ToOpenAiServiceTier(settings.ProcessingMode) : null;
                        // Effort is passed as its wire string; a null or empty value leaves the
                        // reasoning object out of the body.
                        return CallOpenAIResponses(settings.GetApiKey(AiProvider.OpenAI), settings.OpenAIModel,
                            systemPrompt, deckContent, instructions, maxTokens, outputKind, settings, cancellationToken,
                            AiRequestOptions.ToWireValue(effort), tier);
                    }
                case AiProvider.Gemini:
                    // Gemini gets only a JSON-mode flag and a thinking level; useCache and
                    // allowReviewFeatures are not passed, so no caching, tier, advisor or batch
                    // option applies to it.
                    return CallGemini(settings, systemPrompt, deckContent, instructions, maxTokens, outputKind != StructuredOutputKind.None, AiRequestOptions.ToGeminiThinkingLevel(effort), cancellationToken);
                case AiProvider.Local:
                    // The local path ignores effort, caching and the review-only features
                    // entirely.
                    return CallLocalOpenAICompatible(settings, systemPrompt, deckContent, instructions, maxTokens, outputKind, cancellationToken);
                default:
                    // Only Anthropic receives the status callback, which it uses for advisor and
                    // batch progress.
                    return CallAnthropic(settings, systemPrompt, deckContent, instructions, maxTokens, useCache, allowReviewFeatures, effort, cancellationToken, statusCallback);
            }
        }

        // ------------------------------------------------------------------
        // Anthropic (Messages API)
        // ------------------------------------------------------------------

        private static ProviderCallOutcome CallAnthropic(AiReviewSettings settings, string systemPrompt,
            string deckContent, string instructions, int maxTokens, bool useCache, bool allowReviewFeatures,
            AiReviewEffort effort, CancellationToken cancellationToken, Action<string> statusCallback)
        {
            // Both features are gated by allowReviewFeatures, so the connectivity test never
            // enables them; fast mode also needs the Fast processing mode and a model that
            // supports it.
            bool useAdvisor = allowReviewFeatures && settings.UseAdvisor;
            bool useFastMode = allowReviewFeatures && settings.ProcessingMode == AiProcessingMode.Fast && AiRequestOptions.SupportsAnthropicFastMode(settings.AnthropicModel);
            // The body is built once and then changed in place by the loop below, which removes
            // output_config or speed and appends assistant turns.
            JObject body = BuildAnthropicBody(settings, systemPrompt, deckContent, instructions, maxTokens, useCache, useAdvisor, useFastMode, effort);

            // Batch mode takes over the whole call; none of the downgrade or pause_turn handling
            // below applies to batches.
            if (allowReviewFeatures && settings.UseBatchMode)
                return CallAnthropicBatch(settings, body, useAdvisor, statusCallback, cancellationToken);

            var outcome = new ProviderCallOutcome();
            string apiKey = settings.GetApiKey(AiProvider.Anthropic);
            // Usage is summed over every successful turn, so the totals cover all continuation
            // requests, not just the last one.
            var totals = new AiUsage();
            JObject lastParsed = null;
            // Each 400 downgrade is allowed once, so a provider that still rejects the request
            // after the removal gets its error reported instead of looping.
            bool retriedEffort = false;
            bool retriedFast = false;

            // Allows up to five parsed turns; the attempt-- in each downgrade branch keeps a
            // rejected request from using one up. If the fifth turn still pauses, the loop ends
            // and that partial reply is returned as a success.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                // Serialized inside the loop so each send reflects the removals and appended turns
                // from earlier passes.
                string json = body.ToString(Formatting.None);
                // The factory builds a fresh request for every send because SendWithRetry disposes
                // each one and may need another after a back-off; the headers are rebuilt from the
                // current useFastMode each time.
                HttpCallResult http = SendWithRetry(
                    () =>
                    {
                        var request = new HttpRequestMessage(HttpMethod.Post, AnthropicUrl);
                        ApplyAnthropicHeaders(request, apiKey, useAdvisor, useFastMode);
                        request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                        return request;
                    },
                    "api.anthropic.com", false, settings, cancellationToken);

                // Kept even for error statuses so RunReview can show the raw body.
                outcome.RawBody = http.Body ?? "";

                if (!http.Completed)
                {
                    outcome.ErrorMessage = http.ErrorMessage;
                    return outcome;
                }

                // A 400 that mentions output_config or effort is taken to mean the effort setting
                // was not accepted: output_config is removed and the request is resent once.
                if (http.StatusCode == 400 && !retriedEffort && body["output_config"] != null
                    && MentionsAny(outcome.RawBody, "output_config", "effort"))
                {
                    retriedEffort = true;
                    body.Remove("output_config");
                    attempt--;
                    continue;
                }

                // Same pattern for fast mode; useFastMode is cleared as well, so the resent
                // request also drops the fast-mode beta header.
                if (http.StatusCode == 400 && !retriedFast && body["speed"] != null
                    && MentionsAny(outcome.RawBody, "speed", "fast-mode"))
                {
                    retriedFast = true;
                    useFastMode = false;
                    body.Remove("speed");
                    attempt--;
                    continue;
                }

                // Any other non-2xx status, including a second 400 about an already removed
                // feature, becomes a user-facing message.
                if (http.StatusCode < 200 || http.StatusCode >= 300)
                {
                    outcome.ErrorMessage = MapHttpError(http.StatusCode, outcome.RawBody, settings.AnthropicModel, settings.ProviderDisplayName);
                    return outcome;
                }

                try
                {
                    // A parse failure aborts the call with no text, even if earlier turns were
                    // already parsed and counted.
                    lastParsed = JObject.Parse(http.Body);
                }
                catch (Exception)
                {
                    outcome.ErrorMessage = "Could not parse the Anthropic response.";
                    return outcome;
                }

                AddUsage(totals, ExtractAnthropicUsage(lastParsed));

                // Any stop reason other than pause_turn ends the loop; on pause_turn the
                // conversation is resent with the partial assistant content so the server can
                // continue the turn.
                if (!string.Equals(lastParsed.Value<string>("stop_reason"), "pause_turn", StringComparison.OrdinalIgnoreCase))
                    break;

                SafeStatus(statusCallback, "Consulting the advisor model…");

                // The messages array inside body is changed directly, so the next serialization
                // includes the new assistant turn.
                var messages = body["messages"] as JArray;
                if (messages == null)
                    break;

                // The assistant's content blocks are appended unchanged as the next message, which
                // is what lets the following request resume the paused turn.
                messages.Add(new JObject
                {
                    ["role"] = "assistant",
                    ["content"] = lastParsed["content"]
                });
            }

            // Text, stop reason and success come from the last reply only, while usage is the sum
            // over all replies. lastParsed is set on every path that reaches this point, because
            // each exit without a parse has already returned.
            outcome.Text = ExtractAnthropicText(lastParsed);
            outcome.Usage = totals;
            outcome.StopReason = lastParsed?.Value<string>("stop_reason") ?? "";
            outcome.Success = true;
            return outcome;
        }

        /// <summary>
        /// Builds one user message and a separate system array. The user content is the optional
        /// deck block followed by the instructions block. With caching on and a deck present, both
        /// the system block and the deck block carry cache_control, so only the trailing
        /// instructions fall outside the cached prefix.
        /// </summary>
        private static JObject BuildAnthropicBody(AiReviewSettings settings, string systemPrompt,
            string deckContent, string instructions, int maxTokens, bool useCache, bool useAdvisor, bool useFastMode,
            AiReviewEffort effort)
        {
            // System prompt block - the only cached block when there is no deck.
            var systemBlock = new JObject
            {
                ["type"] = "text",
                ["text"] = systemPrompt ?? ""
            };
            // Without a deck, this is the only block marked for caching.
            if (useCache)
                systemBlock["cache_control"] = MakeCacheControl(settings);

            var userContent = new JArray();

            // Deck attached as a separate block so the cache boundary sits between
            // the immutable system prompt and the variable document content.
            if (deckContent != null)
            {
                var deckBlock = new JObject
                {
                    ["type"] = "text",
                    ["text"] = deckContent
                };
                if (useCache)
                    deckBlock["cache_control"] = MakeCacheControl(settings);
                userContent.Add(deckBlock);
            }

            // Instructions always come last, after every block that may be cached.
            userContent.Add(new JObject
            {
                ["type"] = "text",
                ["text"] = instructions ?? ""
            });

            var body = new JObject
            {
                ["model"] = settings.AnthropicModel,
                ["max_tokens"] = maxTokens,
                ["system"] = new JArray { systemBlock },
                ["messages"] = new JArray
                {
                    new JObject
                    {
                        ["role"] = "user",
                        ["content"] = userContent
                    }
                }
            };

            // A null wire value leaves effort unspecified; CallAnthropic may later remove
            // output_config if the API rejects it.
            string effortWire = AiRequestOptions.ToWireValue(effort);
            if (effortWire != null)
                body["output_config"] = new JObject { ["effort"] = effortWire };

            // Removed again by CallAnthropic if a 400 names speed or fast-mode.
            if (useFastMode)
                body["speed"] = "fast";

            if (useAdvisor)
            {
                // Advisor tool definition; max_uses caps a single request at 5 advisor
                // consultations.
                body["tools"] = new JArray
                {
                    new JObject
                    {
                        ["type"] = "advisor_20260301",
                        ["name"] = "advisor",
                        ["model"] = settings.AdvisorModel,
                        ["max_uses"] = 5
                    }
                };
            }

            return body;
        }

        /// <summary>
        /// Always the ephemeral type; ExtendedCache adds a one-hour ttl, and otherwise no ttl is
        /// sent, so the provider's default lifetime applies.
        /// </summary>
        private static JObject MakeCacheControl(AiReviewSettings settings)
        {
            var cacheControl = new JObject { ["type"] = "ephemeral" };
            if (settings.ExtendedCache)
                cacheControl["ttl"] = "1h";
            return cacheControl;
        }

        /// <summary>
        /// Adds the key and version headers and, when needed, a comma-joined anthropic-beta header;
        /// with both features on it holds the advisor value, a comma, then the fast-mode value.
        /// TryAddWithoutValidation skips format checks on these custom header names.
        /// </summary>
        private static void ApplyAnthropicHeaders(HttpRequestMessage request, string apiKey, bool useAdvisor, bool useFastMode)
        {
            request.Headers.TryAddWithoutValidation("x-api-key", apiKey);
            request.Headers.TryAddWithoutValidation("anthropic-version", AnthropicVersion);

            var betas = new List<string>(2);
            if (useAdvisor)
                betas.Add(AdvisorBetaHeader);
            if (useFastMode)
                betas.Add(FastModeBetaHeader);

            if (betas.Count > 0)
                request.Headers.TryAddWithoutValidation("anthropic-beta", string.Join(",", betas));
        }

        // Used to branch on a 400: a provider that predates a feature rejects it by
        // echoing the parameter name back, so the body has to be inspected to tell
        // "this account does not have that" apart from a genuinely malformed request.
        private static bool MentionsAny(string body, params string[] tokens)
        {
            // A null or empty body never matches, so a 400 with no body never triggers a
            // downgrade.
            if (string.IsNullOrEmpty(body))
                return false;

            foreach (string token in tokens)
            {
                // Case-insensitive substring test, so a short token such as "effort" or "schema"
                // also matches longer words that contain it.
                if (body.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Adds each of the five counters of part into total in place; a null on either side makes
        /// the call a no-op.
        /// </summary>
        private static void AddUsage(AiUsage total, AiUsage part)
        {
            if (total == null || part == null) return;
            total.InputTokens += part.InputTokens;
            total.OutputTokens += part.OutputTokens;
            total.CacheReadTokens += part.CacheReadTokens;
            total.CacheWriteTokens += part.CacheWriteTokens;
            total.ReasoningTokens += part.ReasoningTokens;
        }

        // Never let a UI callback take down an in-flight network call.
        private static void SafeStatus(Action<string> statusCallback, string message)
        {
            if (statusCallback == null) return;
            try { statusCallback(message); } catch (Exception) { /* ignore */ }
        }

        /// <summary>
        /// Concatenates, without separators, the text of every content block whose type is text and
        /// skips all other blocks; a missing content array gives an empty string.
        /// </summary>
        private static string ExtractAnthropicText(JObject obj)
        {
            var sb = new StringBuilder();
            var content = obj["content"] as JArray;
            if (content == null) return "";

            foreach (JToken token in content)
            {
                var block = token as JObject;
                if (block == null) continue;
                if (!string.Equals(block.Value<string>("type"), "text", StringComparison.OrdinalIgnoreCase)) continue;
                sb.Append(block.Value<string>("text") ?? "");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads four counters, and a missing field counts as 0. ReasoningTokens is never filled
        /// here, so for Anthropic BuildEmptyResponseMessage can only use the stop reason.
        /// </summary>
        private static AiUsage ExtractAnthropicUsage(JObject obj)
        {
            var usage = new AiUsage();
            var u = obj["usage"] as JObject;
            if (u == null) return usage;

            usage.InputTokens = u.Value<int?>("input_tokens") ?? 0;
            usage.OutputTokens = u.Value<int?>("output_tokens") ?? 0;
            usage.CacheReadTokens = u.Value<int?>("cache_read_input_tokens") ?? 0;
            usage.CacheWriteTokens = u.Value<int?>("cache_creation_input_tokens") ?? 0;
            return usage;
        }

        // Anthropic Message Batches API: 50% token pricing, submit now and fetch the
        // results later. Results persist on the server (29 days), so a dropped
        // connection loses monitoring, never the review.
        private static ProviderCallOutcome CallAnthropicBatch(AiReviewSettings settings,
            JObject requestBody, bool useAdvisor, Action<string> statusCallback, CancellationToken cancellationToken)
        {
            // The batch path runs in three phases: submit one request, poll the status until
            // processing_status is ended, then download the results and read the single entry.
            // Each HTTP step goes through SendWithRetry, and any failure returns at once with a
            // message.
            var outcome = new ProviderCallOutcome();
            string apiKey = settings.GetApiKey(AiProvider.Anthropic);

            // The batch holds exactly one request; the results reader below does not match on
            // custom_id and takes the first entry that has a result.
            var submit = new JObject
            {
                ["requests"] = new JArray
                {
                    new JObject { ["custom_id"] = "ai-review", ["params"] = requestBody }
                }
            };
            string submitJson = submit.ToString(Formatting.None);

            // Fast mode is never passed to the batch headers; the advisor beta is sent on every
            // batch request when the advisor is in use.
            SafeStatus(statusCallback, "Submitting batch (50% token pricing)…");
            HttpCallResult http = SendWithRetry(
                () =>
                {
                    var request = new HttpRequestMessage(HttpMethod.Post, AnthropicBatchUrl);
                    ApplyAnthropicHeaders(request, apiKey, useAdvisor, false);
                    request.Content = new StringContent(submitJson, Encoding.UTF8, "application/json");
                    return request;
                },
                "api.anthropic.com", false, settings, cancellationToken);

            // Until the results are fetched, RawBody holds the submission reply, so an early
            // failure still shows what the server said.
            outcome.RawBody = http.Body ?? "";
            if (!http.Completed)
            {
                outcome.ErrorMessage = http.ErrorMessage;
                return outcome;
            }
            if (http.StatusCode < 200 || http.StatusCode >= 300)
            {
                outcome.ErrorMessage = MapHttpError(http.StatusCode, outcome.RawBody, settings.AnthropicModel, settings.ProviderDisplayName);
                return outcome;
            }

            // The creation reply may already carry a status and a results URL; if its status is
            // already ended, the polling loop is skipped entirely.
            string batchId = null;
            string processingStatus = "";
            string resultsUrl = null;
            try
            {
                JObject created = JObject.Parse(http.Body);
                batchId = created.Value<string>("id");
                processingStatus = created.Value<string>("processing_status") ?? "";
                resultsUrl = created.Value<string>("results_url");
            }
            catch (Exception)
            {
                // Fall through to the batch id check below.
            }
            // Both a parse failure and a reply without an id end here.
            if (string.IsNullOrEmpty(batchId))
            {
                outcome.ErrorMessage = "Batch submission did not return a batch id.";
                return outcome;
            }

            // Monitor. Poll gently (5 s for the first minute, then 15 s) until the
            // batch ends or the wait limit is reached.
            var watch = Stopwatch.StartNew();
            // Built once from the id and reused for every poll.
            string statusUrl = AnthropicBatchUrl + "/" + batchId;
            while (!string.Equals(processingStatus, "ended", StringComparison.OrdinalIgnoreCase))
            {
                // Checked before each wait, so the worst case is about the limit plus one poll
                // interval and one status request.
                if (watch.Elapsed > BatchWaitLimit)
                {
                    outcome.ErrorMessage = string.Format(CultureInfo.InvariantCulture,
                        "Batch {0} is still processing after {1} minutes. It may yet complete - batch results stay available via the Anthropic console for 29 days.",
                        batchId, (int)BatchWaitLimit.TotalMinutes);
                    return outcome;
                }

                // Example: at 0:40 elapsed the next wait is 5 s, and at 1:10 it is 15 s.
                int pollMs = watch.Elapsed < TimeSpan.FromMinutes(1) ? 5000 : 15000;
                // WaitOne returns true as soon as the token is cancelled, so a user cancel
                // interrupts the sleep immediately instead of after the full interval.
                if (cancellationToken.WaitHandle.WaitOne(pollMs))
                {
                    // A cancel request is also posted for the batch, and its outcome is ignored.
                    TryCancelBatch(settings, batchId, useAdvisor);
                    outcome.ErrorMessage = "Cancelled. (A cancel request was sent for batch " + batchId + ".)";
                    return outcome;
                }

                http = SendWithRetry(
                    () =>
                    {
                        var request = new HttpRequestMessage(HttpMethod.Get, statusUrl);
                        ApplyAnthropicHeaders(request, apiKey, useAdvisor, false);
                        return request;
                    },
                    "api.anthropic.com", false, settings, cancellationToken);
                if (!http.Completed)
                {
                    outcome.ErrorMessage = http.ErrorMessage;
                    return outcome;
                }
                // RawBody is updated only on failure here, so on success it keeps the submission
                // reply until the results arrive.
                if (http.StatusCode < 200 || http.StatusCode >= 300)
                {
                    outcome.RawBody = http.Body ?? "";
                    outcome.ErrorMessage = MapHttpError(http.StatusCode, http.Body, settings.AnthropicModel, settings.ProviderDisplayName);
                    return outcome;
                }

                try
                {
                    JObject polled = JObject.Parse(http.Body);
                    // Each successful poll refreshes both the status and the results URL, so the
                    // URL from the poll that reports ended is the one used.
                    processingStatus = polled.Value<string>("processing_status") ?? "";
                    resultsUrl = polled.Value<string>("results_url");
                }
                catch (Exception)
                {
                    // Keep the last known processing_status and try again.
                }

                // The mm\:ss format shows the minutes and seconds components of the elapsed time;
                // the hours component is not part of the format.
                SafeStatus(statusCallback, string.Format(CultureInfo.InvariantCulture,
                    "Batch processing at 50% pricing — elapsed {0:mm\\:ss} (typically minutes, up to an hour)…", watch.Elapsed));
            }

            if (string.IsNullOrEmpty(resultsUrl))
            {
                outcome.ErrorMessage = "Batch ended but no results URL was returned.";
                return outcome;
            }

            SafeStatus(statusCallback, "Batch complete — fetching results…");
            // Copied to a local so the request factory captures a value that no later assignment
            // can change.
            string finalResultsUrl = resultsUrl;
            http = SendWithRetry(
                () =>
                {
                    var request = new HttpRequestMessage(HttpMethod.Get, finalResultsUrl);
                    ApplyAnthropicHeaders(request, apiKey, useAdvisor, false);
                    return request;
                },
                "api.anthropic.com", false, settings, cancellationToken);

            // Overwritten with the results file, or with the error body if the download fails.
            outcome.RawBody = http.Body ?? "";
            if (!http.Completed)
            {
                outcome.ErrorMessage = http.ErrorMessage;
                return outcome;
            }
            if (http.StatusCode < 200 || http.StatusCode >= 300)
            {
                outcome.ErrorMessage = MapHttpError(http.StatusCode, outcome.RawBody, settings.AnthropicModel, settings.ProviderDisplayName);
                return outcome;
            }

            // .jsonl - one line per request; this app submits exactly one.
            try
            {
                // Splits on \n and trims each line, which also strips a trailing \r.
                string[] lines = (http.Body ?? "").Split('\n');
                foreach (string raw in lines)
                {
                    string line = raw.Trim();
                    if (line.Length == 0) continue;
                    JObject entry = JObject.Parse(line);
                    var result = entry["result"] as JObject;
                    // Lines without a result object are skipped; the first line that has one
                    // decides the outcome, and the break below ends the scan.
                    if (result == null) continue;

                    string type = result.Value<string>("type") ?? "";
                    // Only a succeeded entry yields text and usage; StopReason is not read on this
                    // path, so a batch outcome never reports Truncated.
                    if (string.Equals(type, "succeeded", StringComparison.OrdinalIgnoreCase))
                    {
                        var message = result["message"] as JObject;
                        if (message != null)
                        {
                            outcome.Text = ExtractAnthropicText(message);
                            outcome.Usage = ExtractAnthropicUsage(message);
                            outcome.Success = true;
                        }
                        else
                        {
                            outcome.ErrorMessage = "The batch result contained no message.";
                        }
                    }
                    else if (string.Equals(type, "errored", StringComparison.OrdinalIgnoreCase))
                    {
                        // The whole errored result is serialized and passed to
                        // TryExtractProviderError, which looks for an error member at the top
                        // level of that JSON.
                        string detail = TryExtractProviderError(result.ToString(Formatting.None));
                        outcome.ErrorMessage = "The batch request failed." + (string.IsNullOrEmpty(detail) ? "" : " " + detail);
                    }
                    else
                    {
                        // Any other result type is reported by name as it appears in the result.
                        outcome.ErrorMessage = "The batch request was " + type + ".";
                    }
                    break;
                }
                // Covers a results file with no line containing a result object.
                if (!outcome.Success && string.IsNullOrEmpty(outcome.ErrorMessage))
                    outcome.ErrorMessage = "The batch results were empty.";
            }
            catch (Exception)
            {
                // A line that is not valid JSON, met before the deciding entry, lands here.
                outcome.ErrorMessage = "Could not parse the batch results.";
            }

            return outcome;
        }

        // Best effort: any failure is ignored.
        private static void TryCancelBatch(AiReviewSettings settings, string batchId, bool useAdvisor)
        {
            try
            {
                string apiKey = settings.GetApiKey(AiProvider.Anthropic);
                var request = new HttpRequestMessage(HttpMethod.Post, AnthropicBatchUrl + "/" + batchId + "/cancel");
                ApplyAnthropicHeaders(request, apiKey, useAdvisor, false);
                request.Content = new StringContent("", Encoding.UTF8, "application/json");
                // Uses its own 15-second limit instead of the caller's token, which is already
                // cancelled at this point and would abort the request at once.
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
                {
                    // Task.Run keeps the blocking wait off any caller synchronization context, as
                    // in SendWithRetry.
                    HttpResponseMessage response = Task.Run(() => _httpClient.SendAsync(request, cts.Token)).GetAwaiter().GetResult();
                    response.Dispose();
                }
            }
            catch (Exception)
            {
                // ignore - cancellation is best effort
            }
        }

        // ------------------------------------------------------------------
        // OpenAI (Responses API)
        // ------------------------------------------------------------------

        private static ProviderCallOutcome CallOpenAIResponses(string apiKey, string model,
            string systemPrompt, string deckContent, string instructions, int maxTokens,
            StructuredOutputKind outputKind, AiReviewSettings settings, CancellationToken cancellationToken,
            string reasoningEffort, string serviceTier)
        {
            var outcome = new ProviderCallOutcome();

            // On a 400, the follow-up strips exactly the one feature the provider
            // objected to rather than guessing from the status code alone.
            bool schemaRejected = false;
            bool reasoningRejected = false;
            bool tierRejected = false;
            HttpCallResult http;
            // Each pass rebuilds the body from the current flags, so at most four requests go out:
            // the original plus one per rejected feature, each with SendWithRetry's own back-off
            // for transient statuses.
            while (true)
            {
                // The last argument turns strict json_schema off after a schema rejection, which
                // falls back to json_object mode.
                JObject body = BuildResponsesBody(model, systemPrompt, deckContent, instructions,
                    maxTokens, outputKind, reasoningEffort, serviceTier, !schemaRejected);
                string json = body.ToString(Formatting.None);

                http = SendWithRetry(
                    () =>
                    {
                        var request = new HttpRequestMessage(HttpMethod.Post, OpenAIResponsesUrl);
                        request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + apiKey);
                        request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                        return request;
                    },
                    "api.openai.com", false, settings, cancellationToken);
                // Kept for error statuses too, so the raw body can be shown or mined for the
                // provider's message.
                outcome.RawBody = http.Body ?? "";

                if (!http.Completed)
                {
                    outcome.ErrorMessage = http.ErrorMessage;
                    return outcome;
                }

                // Checked first; a 400 naming the schema or text.format only downgrades when
                // structured output was requested and the schema has not already been dropped.
                if (http.StatusCode == 400 && outputKind != StructuredOutputKind.None && !schemaRejected
                    && MentionsAny(outcome.RawBody, "json_schema", "text.format", "schema"))
                {
                    schemaRejected = true;
                    continue;
                }

                // A 400 about reasoning or effort drops the reasoning object entirely on the next
                // pass.
                if (http.StatusCode == 400 && !string.IsNullOrEmpty(reasoningEffort) && !reasoningRejected
                    && MentionsAny(outcome.RawBody, "reasoning", "effort"))
                {
                    reasoningRejected = true;
                    reasoningEffort = null;
                    continue;
                }

                // A 400 naming service_tier resends without a tier.
                if (http.StatusCode == 400 && !string.IsNullOrEmpty(serviceTier) && !tierRejected
                    && MentionsAny(outcome.RawBody, "service_tier"))
                {
                    tierRejected = true;
                    serviceTier = null;
                    continue;
                }

                // Anything else, including success and 400s that match none of the checks above,
                // leaves the loop.
                break;
            }

            // Reached with the last response, which may be a 400 that still failed after every
            // allowed downgrade.
            if (http.StatusCode < 200 || http.StatusCode >= 300)
            {
                outcome.ErrorMessage = MapHttpError(http.StatusCode, outcome.RawBody, model, settings.ProviderDisplayName);
                return outcome;
            }

            try
            {
                // Parsing and the three readers share one try, so a malformed usage or status
                // section also fails the call.
                JObject obj = JObject.Parse(http.Body);
                outcome.Text = ExtractResponsesText(obj);
                outcome.Usage = ExtractResponsesUsage(obj);
                outcome.StopReason = ExtractResponsesStopReason(obj);
                outcome.Success = true;
            }
            catch (Exception)
            {
                outcome.ErrorMessage = "Could not parse the OpenAI response.";
            }

            return outcome;
        }

        // ------------------------------------------------------------------
        // Local OpenAI-compatible server (Ollama / LM Studio)
        // ------------------------------------------------------------------

        // Queries the local server's /v1/models endpoint so the Settings dialog
        // can offer a dropdown of the models that are actually available.
        public static LocalModelDiscoveryResult DiscoverLocalModels(AiReviewSettings settings, CancellationToken cancellationToken)
        {
            // Success stays false and Models keeps its default unless a non-empty model list is
            // read.
            var result = new LocalModelDiscoveryResult();
            if (settings == null)
            {
                result.Message = "AI review settings are missing.";
                return result;
            }

            // The endpoint is validated before any request, and its normalized form is copied into
            // the result even when validation fails.
            LocalEndpointValidationResult endpoint = AiLocalModelSupport.ValidateEndpoint(settings.LocalEndpoint, settings.TimeoutSeconds, cancellationToken);
            result.NormalizedEndpoint = endpoint.NormalizedEndpoint;
            if (!endpoint.Success)
            {
                result.Message = endpoint.ErrorMessage;
                return result;
            }
            // The models URL is derived from the normalized endpoint, not from the raw setting.
            string modelsUrl = AiLocalModelSupport.BuildModelsUrl(endpoint.NormalizedEndpoint);

            // The local key is optional; the Authorization header is only sent when one is set.
            string apiKey = settings.GetApiKey(AiProvider.Local);
            // isLocal is true, so an unreachable server produces the local-server hint instead of
            // the firewall hint.
            HttpCallResult http = SendWithRetry(
                () =>
                {
                    var request = new HttpRequestMessage(HttpMethod.Get, modelsUrl);
                    if (!string.IsNullOrEmpty(apiKey))
                        request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + apiKey);
                    return request;
                },
                GetHost(modelsUrl), true, settings, cancellationToken);

            if (!http.Completed)
            {
                result.Message = http.ErrorMessage;
                return result;
            }
            if (http.StatusCode < 200 || http.StatusCode >= 300)
            {
                // A 404 usually means the server does not implement /v1/models rather
                // than being down, so say so explicitly and point to manual entry.
                result.Message = http.StatusCode == 404
                    ? "The local server does not expose /v1/models (HTTP 404). Check the endpoint, or type the model ID manually."
                    : MapHttpError(http.StatusCode, http.Body, settings.LocalModel, "Local model");
                return result;
            }

            try
            {
                // A null body is parsed as an empty string, which throws and is reported by the
                // catch below as an unreadable list.
                var obj = JObject.Parse(http.Body ?? "");
                var data = obj["data"] as JArray;
                if (data == null)
                {
                    result.Message = "The local server response did not contain a model list.";
                    return result;
                }

                // Keeps each non-empty trimmed id once, ignoring case, and sorts them
                // alphabetically ignoring case; for example ["b", "A", "a ", ""] becomes ["A",
                // "b"].
                result.Models = data.OfType<JObject>()
                    .Select(item => (item.Value<string>("id") ?? "").Trim())
                    .Where(id => id.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(id => id, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                if (result.Models.Count == 0)
                {
                    result.Message = "The local server returned no model IDs. Load a model, then refresh again.";
                    return result;
                }

                result.Success = true;
                // Pluralises the count: 1 gives "Found 1 model." and 3 gives "Found 3 models."
                result.Message = string.Format(CultureInfo.InvariantCulture, "Found {0} model{1}.",
                    result.Models.Count, result.Models.Count == 1 ? "" : "s");
            }
            catch (Exception)
            {
                result.Message = "Could not parse the local server's model list.";
            }

            return result;
        }

        /// <summary>
        /// The system prompt goes in instructions, and the deck and the instructions become
        /// separate user inputs in that order. store is false, so the provider is asked not to keep
        /// the response.
        /// </summary>
        private static JObject BuildResponsesBody(string model, string systemPrompt, string deckContent,
            string instructions, int maxTokens, StructuredOutputKind outputKind, string reasoningEffort,
            string serviceTier, bool strictSchema)
        {
            var input = new JArray();
            // Unlike the Anthropic and local builders, an empty deck string is dropped here, not
            // only a null one.
            if (!string.IsNullOrEmpty(deckContent))
            {
                input.Add(new JObject
                {
                    ["role"] = "user",
                    ["content"] = deckContent
                });
            }

            input.Add(new JObject
            {
                ["role"] = "user",
                ["content"] = instructions ?? ""
            });

            var body = new JObject
            {
                ["model"] = model,
                ["instructions"] = systemPrompt ?? "",
                ["input"] = input,
                ["max_output_tokens"] = maxTokens,
                ["store"] = false
            };

            if (!string.IsNullOrEmpty(reasoningEffort))
                body["reasoning"] = new JObject { ["effort"] = reasoningEffort };

            if (!string.IsNullOrEmpty(serviceTier))
                body["service_tier"] = serviceTier;

            // strictSchema chooses between the strict deck_review schema and bare json_object
            // mode.
            if (outputKind != StructuredOutputKind.None)
            {
                JObject format;
                if (strictSchema)
                {
                    format = new JObject
                    {
                        ["type"] = "json_schema",
                        ["name"] = "deck_review",
                        ["strict"] = true,
                        ["schema"] = BuildReviewSchema()
                    };
                }
                else
                {
                    format = new JObject { ["type"] = "json_object" };
                }

                body["text"] = new JObject { ["format"] = format };
            }

            return body;
        }

        /// <summary>
        /// Shared by OpenAI and the local json_schema mode: an object whose only property is a
        /// findings array of at most 100 items. Each item must have all nine listed fields and
        /// nothing else; severity and confidence are limited to High, Medium or Low.
        /// </summary>
        private static JObject BuildReviewSchema()
        {
            return new JObject
            {
                ["type"] = "object",
                ["additionalProperties"] = false,
                ["properties"] = new JObject
                {
                    ["findings"] = new JObject
                    {
                        ["type"] = "array",
                        ["maxItems"] = 100,
                        ["items"] = new JObject
                        {
                            ["type"] = "object",
                            ["additionalProperties"] = false,
                            ["properties"] = new JObject
                            {
                                ["slides"] = new JObject
                                {
                                    ["type"] = "array",
                                    ["items"] = new JObject { ["type"] = "integer" }
                                },
                                ["category"] = new JObject { ["type"] = "string" },
                                ["severity"] = new JObject
                                {
                                    ["type"] = "string",
                                    ["enum"] = new JArray("High", "Medium", "Low")
                                },
                                ["confidence"] = new JObject
                                {
                                    ["type"] = "string",
                                    ["enum"] = new JArray("High", "Medium", "Low")
                                },
                                ["detection_source"] = new JObject
                                {
                                    ["type"] = "string",
                                    ["enum"] = new JArray("quantitative", "narrative")
                                },
                                ["candidate_id"] = new JObject { ["type"] = "string" },
                                ["issue"] = new JObject { ["type"] = "string" },
                                ["evidence"] = new JObject { ["type"] = "string" },
                                ["fix"] = new JObject { ["type"] = "string" }
                            },
                            ["required"] = new JArray("slides", "category", "severity", "confidence", "detection_source", "candidate_id", "issue", "evidence", "fix")
                        }
                    }
                },
                ["required"] = new JArray("findings")
            };
        }

        /// <summary>
        /// Concatenates, without separators, every output_text part of every output item in order;
        /// items without a content array and parts of other types add nothing.
        /// </summary>
        private static string ExtractResponsesText(JObject obj)
        {
            var sb = new StringBuilder();
            var output = obj["output"] as JArray;
            if (output == null) return "";

            foreach (var item in output.OfType<JObject>())
            {
                var content = item["content"] as JArray;
                if (content == null) continue;

                foreach (var part in content.OfType<JObject>())
                {
                    if (!string.Equals(part.Value<string>("type"), "output_text", StringComparison.OrdinalIgnoreCase))
                        continue;
                    sb.Append(part.Value<string>("text") ?? "");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Cached input tokens are copied from input_tokens_details but not subtracted from
        /// InputTokens, unlike the Gemini reader.
        /// </summary>
        private static AiUsage ExtractResponsesUsage(JObject obj)
        {
            var usage = new AiUsage();
            var u = obj["usage"] as JObject;
            if (u == null) return usage;

            usage.InputTokens = u.Value<int?>("input_tokens") ?? 0;
            usage.OutputTokens = u.Value<int?>("output_tokens") ?? 0;

            var details = u["input_tokens_details"] as JObject;
            if (details != null)
                usage.CacheReadTokens = details.Value<int?>("cached_tokens") ?? 0;

            var outDetails = u["output_tokens_details"] as JObject;
            if (outDetails != null)
                usage.ReasoningTokens = outDetails.Value<int?>("reasoning_tokens") ?? 0;

            return usage;
        }

        /// <summary>
        /// Only an incomplete status yields a stop reason: the reason from incomplete_details, such
        /// as max_output_tokens, which Truncated recognises, or the word incomplete when none is
        /// given.
        /// </summary>
        private static string ExtractResponsesStopReason(JObject obj)
        {
            string status = obj.Value<string>("status");
            if (string.Equals(status, "incomplete", StringComparison.OrdinalIgnoreCase))
            {
                var details = obj["incomplete_details"] as JObject;
                return details?.Value<string>("reason") ?? "incomplete";
            }
            return "";
        }

        /// <summary>
        /// Validates the endpoint, then sends the chat request, stepping down to a weaker
        /// structured-output mode each time AiLocalModelSupport says the server rejected the
        /// current one; the mode that finally parses is remembered per endpoint and model.
        /// </summary>
        private static ProviderCallOutcome CallLocalOpenAICompatible(AiReviewSettings settings, string systemPrompt,
            string deckContent, string instructions, int maxTokens, StructuredOutputKind outputKind, CancellationToken cancellationToken)
        {
            var outcome = new ProviderCallOutcome();
            LocalEndpointValidationResult endpoint = AiLocalModelSupport.ValidateEndpoint(settings.LocalEndpoint, settings.TimeoutSeconds, cancellationToken);
            if (!endpoint.Success)
            {
                outcome.ErrorMessage = endpoint.ErrorMessage;
                return outcome;
            }
            string url = AiLocalModelSupport.BuildChatUrl(endpoint.NormalizedEndpoint);
            string model = (settings.LocalModel ?? "").Trim();
            string apiKey = settings.GetApiKey(AiProvider.Local);
            // A connectivity test always uses PromptOnly; a review starts from the mode
            // AiLocalModelSupport returns for this endpoint and model.
            LocalStructuredOutputMode mode = outputKind == StructuredOutputKind.None
                ? LocalStructuredOutputMode.PromptOnly
                : AiLocalModelSupport.GetOutputMode(endpoint.NormalizedEndpoint, model);

            HttpCallResult http;
            // The loop ends only when the output kind is None or ShouldDowngradeStructuredOutput
            // returns false; otherwise each pass downgrades the mode and resends.
            while (true)
            {
                JObject body = BuildLocalChatBody(model, systemPrompt, deckContent, instructions, maxTokens, outputKind, mode);
                string json = body.ToString(Formatting.None);

                http = SendWithRetry(
                    () =>
                    {
                        var request = new HttpRequestMessage(HttpMethod.Post, url);
                        if (!string.IsNullOrEmpty(apiKey))
                            request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + apiKey);
                        request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                        return request;
                    },
                    GetHost(url), true, settings, cancellationToken);

                outcome.RawBody = http.Body ?? "";
                if (!http.Completed)
                {
                    outcome.ErrorMessage = http.ErrorMessage;
                    return outcome;
                }

                if (outputKind == StructuredOutputKind.None || !AiLocalModelSupport.ShouldDowngradeStructuredOutput(http.StatusCode, mode, outcome.RawBody))
                    break;

                mode = AiLocalModelSupport.Downgrade(mode);
            }

            // Checked after the loop, so the status reported is that of the last mode tried.
            if (http.StatusCode < 200 || http.StatusCode >= 300)
            {
                outcome.ErrorMessage = MapHttpError(http.StatusCode, outcome.RawBody, model, settings.ProviderDisplayName);
                return outcome;
            }

            try
            {
                JObject obj = JObject.Parse(http.Body);
                outcome.Text = ExtractChatText(obj);
                outcome.Usage = ExtractChatUsage(obj);
                outcome.StopReason = ExtractChatStopReason(obj);
                outcome.Success = true;
                // The mode is stored only after a reply parses, so the next review on this
                // endpoint and model starts from the mode that last produced a readable reply.
                if (outputKind != StructuredOutputKind.None) AiLocalModelSupport.RememberOutputMode(endpoint.NormalizedEndpoint, model, mode);
            }
            catch (Exception)
            {
                outcome.ErrorMessage = "Could not parse the local server response.";
            }

            return outcome;
        }

        /// <summary>
        /// Builds an OpenAI-style chat body with a system message, an optional deck message and
        /// then the instructions; response_format depends on the mode, and PromptOnly adds none.
        /// </summary>
        private static JObject BuildLocalChatBody(string model, string systemPrompt, string deckContent,
            string instructions, int maxTokens, StructuredOutputKind outputKind, LocalStructuredOutputMode mode)
        {
            var messages = new JArray
            {
                new JObject { ["role"] = "system", ["content"] = systemPrompt ?? "" }
            };

            if (deckContent != null)
            {
                messages.Add(new JObject
                {
                    ["role"] = "user",
                    ["content"] = deckContent
                });
            }

            messages.Add(new JObject
            {
                ["role"] = "user",
                ["content"] = instructions ?? ""
            });

            var body = new JObject { ["model"] = model, ["messages"] = messages };

            body["max_tokens"] = maxTokens;

            if (outputKind != StructuredOutputKind.None && mode == LocalStructuredOutputMode.JsonSchema)
            {
                body["response_format"] = new JObject
                {
                    ["type"] = "json_schema",
                    ["json_schema"] = new JObject
                    {
                        ["name"] = "deck_review",
                        ["strict"] = true,
                        ["schema"] = BuildReviewSchema()
                    }
                };
            }
            else if (outputKind != StructuredOutputKind.None && mode == LocalStructuredOutputMode.JsonObject)
            {
                body["response_format"] = new JObject { ["type"] = "json_object" };
            }

            return body;
        }

        /// <summary>
        /// Reads only the first choice's message content. A string is returned as is, and an array
        /// has its parts joined (objects by their text, bare strings as they are); any other token
        /// comes back as its JSON text.
        /// </summary>
        private static string ExtractChatText(JObject obj)
        {
            var choices = obj["choices"] as JArray;
            if (choices == null || choices.Count == 0) return "";

            var message = choices[0]["message"] as JObject;
            var content = message == null ? null : message["content"];
            if (content == null) return "";

            // Most servers return a plain string. Some newer servers return a
            // structured array of parts instead - handle both.
            if (content.Type == JTokenType.String)
                return (string)content ?? "";

            if (content.Type == JTokenType.Array)
            {
                var sb = new StringBuilder();
                foreach (JToken part in (JArray)content)
                {
                    var partObj = part as JObject;
                    if (partObj != null)
                    {
                        sb.Append(partObj.Value<string>("text") ?? "");
                    }
                    else if (part.Type == JTokenType.String)
                    {
                        sb.Append((string)part);
                    }
                }
                return sb.ToString();
            }

            return content.ToString();
        }

        /// <summary>
        /// Uses the chat-completions names prompt_tokens and completion_tokens, plus the optional
        /// cached and reasoning details; any missing field gives 0.
        /// </summary>
        private static AiUsage ExtractChatUsage(JObject obj)
        {
            var usage = new AiUsage();
            var u = obj["usage"] as JObject;
            if (u == null) return usage;

            usage.InputTokens = u.Value<int?>("prompt_tokens") ?? 0;
            usage.OutputTokens = u.Value<int?>("completion_tokens") ?? 0;

            var details = u["prompt_tokens_details"] as JObject;
            if (details != null)
                usage.CacheReadTokens = details.Value<int?>("cached_tokens") ?? 0;

            var outDetails = u["completion_tokens_details"] as JObject;
            if (outDetails != null)
                usage.ReasoningTokens = outDetails.Value<int?>("reasoning_tokens") ?? 0;

            return usage;
        }

        /// <summary>
        /// Returns the finish_reason of the first choice, for example length, which Truncated
        /// recognises.
        /// </summary>
        private static string ExtractChatStopReason(JObject obj)
        {
            var choices = obj["choices"] as JArray;
            if (choices == null || choices.Count == 0) return "";
            var first = choices[0] as JObject;
            return first?.Value<string>("finish_reason") ?? "";
        }

        // ------------------------------------------------------------------
        // Google Gemini (generateContent)
        // ------------------------------------------------------------------

        private static ProviderCallOutcome CallGemini(AiReviewSettings settings, string systemPrompt,
            string deckContent, string instructions, int maxTokens, bool useResponseFormat, string thinkingLevel, CancellationToken cancellationToken)
        {
            var outcome = new ProviderCallOutcome();

            string apiKey = settings.GetApiKey(AiProvider.Gemini);
            // The model name is escaped into the path, so a name containing a slash becomes %2F
            // rather than adding a path segment; a null model gives an empty segment.
            string url = string.Format(CultureInfo.InvariantCulture, GeminiUrlFormat, Uri.EscapeDataString(settings.GeminiModel ?? ""));
            // Built once; unlike the other providers, no 400 downgrade is attempted for Gemini.
            JObject body = BuildGeminiBody(systemPrompt, deckContent, instructions, maxTokens, useResponseFormat, thinkingLevel);
            string json = body.ToString(Formatting.None);

            HttpCallResult http = SendWithRetry(
                () =>
                {
                    var request = new HttpRequestMessage(HttpMethod.Post, url);
                    // The key goes in the x-goog-api-key header rather than in the URL.
                    request.Headers.TryAddWithoutValidation("x-goog-api-key", apiKey);
                    request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                    return request;
                },
                "generativelanguage.googleapis.com", false, settings, cancellationToken);

            outcome.RawBody = http.Body ?? "";

            if (!http.Completed)
            {
                outcome.ErrorMessage = http.ErrorMessage;
                return outcome;
            }

            if (http.StatusCode < 200 || http.StatusCode >= 300)
            {
                outcome.ErrorMessage = MapHttpError(http.StatusCode, outcome.RawBody, settings.GeminiModel, settings.ProviderDisplayName);
                return outcome;
            }

            try
            {
                JObject obj = JObject.Parse(http.Body);
                outcome.Text = ExtractGeminiText(obj);
                outcome.Usage = ExtractGeminiUsage(obj);
                outcome.StopReason = ExtractGeminiStopReason(obj);
                outcome.Success = true;
            }
            catch (Exception)
            {
                outcome.ErrorMessage = "Could not parse the Gemini response.";
            }

            return outcome;
        }

        /// <summary>
        /// The system prompt goes into system_instruction, and the deck and instructions become two
        /// parts of a single user turn, with the deck part omitted when it is null.
        /// </summary>
        private static JObject BuildGeminiBody(string systemPrompt, string deckContent, string instructions,
            int maxTokens, bool useResponseFormat, string thinkingLevel)
        {
            var parts = new JArray();
            if (deckContent != null)
            {
                parts.Add(new JObject { ["text"] = deckContent });
            }
            parts.Add(new JObject { ["text"] = instructions ?? "" });

            var generationConfig = new JObject
            {
                ["maxOutputTokens"] = maxTokens
            };

            // JSON mode only sets the MIME type; no schema is sent to Gemini.
            if (useResponseFormat)
                generationConfig["responseMimeType"] = "application/json";

            // A null or empty thinking level leaves thinkingConfig out, so the model default
            // applies.
            if (!string.IsNullOrEmpty(thinkingLevel))
                generationConfig["thinkingConfig"] = new JObject { ["thinkingLevel"] = thinkingLevel };

            return new JObject
            {
                ["system_instruction"] = new JObject
                {
                    ["parts"] = new JArray { new JObject { ["text"] = systemPrompt ?? "" } }
                },
                ["contents"] = new JArray
                {
                    new JObject
                    {
                        ["role"] = "user",
                        ["parts"] = parts
                    }
                },
                ["generationConfig"] = generationConfig
            };
        }

        /// <summary>
        /// Joins the text of every part of the first candidate, skipping non-object parts; parts
        /// without text add nothing.
        /// </summary>
        private static string ExtractGeminiText(JObject obj)
        {
            var candidates = obj["candidates"] as JArray;
            if (candidates == null || candidates.Count == 0) return "";

            var content = candidates[0]["content"] as JObject;
            var parts = content == null ? null : content["parts"] as JArray;
            if (parts == null) return "";

            var sb = new StringBuilder();
            foreach (JToken part in parts)
            {
                var partObj = part as JObject;
                if (partObj == null) continue;
                sb.Append(partObj.Value<string>("text") ?? "");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Example: promptTokenCount 1200 with 1000 cached gives CacheReadTokens 1000 and
        /// InputTokens 200; candidatesTokenCount 300 plus thoughtsTokenCount 500 gives OutputTokens
        /// 800 and ReasoningTokens 500.
        /// </summary>
        private static AiUsage ExtractGeminiUsage(JObject obj)
        {
            var usage = new AiUsage();
            var u = obj["usageMetadata"] as JObject;
            if (u == null) return usage;

            int promptTokens = u.Value<int?>("promptTokenCount") ?? 0;
            int cached = u.Value<int?>("cachedContentTokenCount") ?? 0;
            usage.CacheReadTokens = cached;
            // Math.Max keeps InputTokens from going negative if the cached count is larger than
            // the prompt count.
            usage.InputTokens = Math.Max(0, promptTokens - cached);

            int candidateTokens = u.Value<int?>("candidatesTokenCount") ?? 0;
            int reasoningTokens = u.Value<int?>("thoughtsTokenCount") ?? 0;
            usage.ReasoningTokens = reasoningTokens;
            usage.OutputTokens = candidateTokens + reasoningTokens;
            return usage;
        }

        /// <summary>
        /// Returns the finishReason of the first candidate; a value such as MAX_TOKENS matches
        /// Truncated because that check ignores case.
        /// </summary>
        private static string ExtractGeminiStopReason(JObject obj)
        {
            var candidates = obj["candidates"] as JArray;
            if (candidates == null || candidates.Count == 0) return "";
            var first = candidates[0] as JObject;
            return first?.Value<string>("finishReason") ?? "";
        }

        // ------------------------------------------------------------------
        // Shared HTTP helpers
        // ------------------------------------------------------------------

        private static HttpCallResult SendWithRetry(Func<HttpRequestMessage> requestFactory, string host, bool isLocal,
            AiReviewSettings settings, CancellationToken cancellationToken)
        {
            // Sends one request and retries transient statuses up to twice, after 2 s and then 4
            // s, so there are at most three sends. Each send gets a fresh request from the factory
            // and its own deadline of settings.TimeoutSeconds. Exceptions become Completed=false
            // with a message, so callers never see them.
            var result = new HttpCallResult();
            int[] delays = { 2000, 4000 };

            try
            {
                int retry = 0;
                while (true)
                {
                    // Reset on every pass so a failure during a retry does not leave the previous
                    // attempt's status or body behind.
                    result.Body = "";
                    result.StatusCode = 0;

                    // The linked token fires on either user cancellation or the per-attempt
                    // timeout; BuildCancellationMessage later tells the two apart by checking the
                    // caller's token.
                    using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                    {
                        deadline.CancelAfter(TimeSpan.FromSeconds(settings.TimeoutSeconds));

                        // The request is disposed after each attempt, which is why retries need
                        // the factory instead of reusing one message.
                        using (HttpRequestMessage request = requestFactory())
                        {
                            // Run the async calls on the thread pool so a caller's
                            // synchronization context cannot deadlock the blocking waits.
                            HttpResponseMessage httpResponse = Task.Run(() =>
                                _httpClient.SendAsync(request, deadline.Token)).GetAwaiter().GetResult();

                            try
                            {
                                result.StatusCode = (int)httpResponse.StatusCode;
                                // The body is read for every status, so error responses keep the
                                // provider's explanation for MapHttpError.
                                result.Body = Task.Run(() => httpResponse.Content.ReadAsStringAsync()).GetAwaiter().GetResult() ?? "";
                            }
                            finally
                            {
                                httpResponse.Dispose();
                            }
                        }
                    }

                    // Rate-limit and server-side statuses are retried; every other status, 4xx
                    // included, completes at once.
                    bool transient = result.StatusCode == 429 || result.StatusCode == 500
                                     || result.StatusCode == 502 || result.StatusCode == 503
                                     || result.StatusCode == 529;

                    // Example: a first 503 waits 2000 ms (retry 0) and a second waits 4000 ms
                    // (retry 1); a third 503 is returned as completed with status 503.
                    if (!transient || retry >= delays.Length)
                    {
                        result.Completed = true;
                        return result;
                    }

                    // Wait out the back-off, stopping early if the user cancels.
                    if (cancellationToken.WaitHandle.WaitOne(delays[retry]))
                    {
                        // Thrown so the catch below reports it as Cancelled, the same as a cancel
                        // during a send.
                        throw new OperationCanceledException(cancellationToken);
                    }
                    retry++;
                }
            }
            catch (OperationCanceledException)
            {
                // A timed-out or cancelled SendAsync throws TaskCanceledException, which derives
                // from OperationCanceledException, so both cases land here.
                result.Completed = false;
                result.ErrorMessage = BuildCancellationMessage(cancellationToken, settings);
            }
            catch (AggregateException ex) when (ex.InnerException is TaskCanceledException)
            {
                // Covers cancellations that arrive wrapped in an AggregateException instead of
                // being thrown directly.
                result.Completed = false;
                result.ErrorMessage = BuildCancellationMessage(cancellationToken, settings);
            }
            catch (HttpRequestException ex)
            {
                // Transport failures such as a refused connection or a failed name lookup name the
                // host and the underlying reason.
                result.Completed = false;
                result.ErrorMessage = BuildUnreachableMessage(host, isLocal, ex);
            }
            catch (AggregateException ex) when (ex.InnerException is HttpRequestException)
            {
                result.Completed = false;
                result.ErrorMessage = BuildUnreachableMessage(host, isLocal, ex.InnerException);
            }
            catch (Exception ex)
            {
                // Any other failure, such as an invalid URL in the factory or a body read error,
                // keeps only its top-level message.
                result.Completed = false;
                result.ErrorMessage = "Request failed: " + ex.Message;
            }

            return result;
        }

        /// <summary>
        /// If the caller's token is not cancelled, the linked deadline must have fired, so the
        /// message reports a timeout with the configured seconds.
        /// </summary>
        private static string BuildCancellationMessage(CancellationToken cancellationToken, AiReviewSettings settings)
        {
            if (cancellationToken.IsCancellationRequested)
                return "Cancelled.";

            return string.Format(CultureInfo.InvariantCulture, "Request timed out after {0}s.", settings.TimeoutSeconds);
        }

        // The caller only ever reaches the provider through this string, so
        // the underlying reason has to be folded in here.
        private static string BuildUnreachableMessage(string host, bool isLocal, Exception exception)
        {
            string message = string.Format(CultureInfo.InvariantCulture, "Could not reach {0}.", host);

            // Uses the innermost exception's message rather than the outer HttpRequestException
            // text.
            string detail = GetInnermostMessage(exception);
            if (!string.IsNullOrEmpty(detail))
                message = message + " " + detail;

            if (isLocal)
                message += " Is your local model server (Ollama / LM Studio) running?";
            else
                message += " If you are on a corporate network, a firewall or proxy may be blocking this host.";

            return message;
        }

        /// <summary>
        /// Follows InnerException to the end of the chain; a null exception gives an empty string.
        /// </summary>
        private static string GetInnermostMessage(Exception exception)
        {
            while (exception != null && exception.InnerException != null)
                exception = exception.InnerException;

            return (exception == null) ? "" : (exception.Message ?? "").Trim();
        }

        /// <summary>
        /// Local needs an endpoint and a model rather than a key; when the endpoint is set, the
        /// message assumes the model is the missing piece.
        /// </summary>
        private static string BuildNotConfiguredMessage(AiReviewSettings settings)
        {
            if (settings.Provider == AiProvider.Local)
            {
                if (string.IsNullOrWhiteSpace(settings.LocalEndpoint))
                    return "No local endpoint is configured. Set the endpoint (e.g. http://localhost:11434/v1) in the AI Review settings.";
                return "No local model is selected. Refresh the server's models or type a model ID in the AI Review settings.";
            }

            return string.Format(CultureInfo.InvariantCulture, "No API key is configured for {0}. Add one in the AI Review settings.", settings.ProviderDisplayName);
        }

        /// <summary>
        /// Maps 401 and 403 to a key message and 404 to a model message, adding the provider's own
        /// error text when it can be extracted; for example a 429 left after the retries becomes
        /// "&lt;provider&gt; request failed (HTTP 429)." plus any provider message.
        /// </summary>
        private static string MapHttpError(int statusCode, string body, string model, string providerDisplayName)
        {
            string detail = TryExtractProviderError(body);
            string suffix = string.IsNullOrEmpty(detail) ? "" : " Provider message: " + detail;

            if (statusCode == 401 || statusCode == 403)
            {
                return string.Format(CultureInfo.InvariantCulture, "API key was rejected (HTTP {0}). Check the {1} API key in the AI Review settings.{2}",
                    statusCode, providerDisplayName, suffix);
            }

            if (statusCode == 404)
            {
                return string.Format(CultureInfo.InvariantCulture, "Model '{0}' was not found (HTTP 404). Check the model name in the AI Review settings.{1}",
                    model, suffix);
            }

            return string.Format(CultureInfo.InvariantCulture, "{0} request failed (HTTP {1}).{2}", providerDisplayName, statusCode, suffix);
        }

        /// <summary>
        /// Accepts a body that is an object, or an array whose first element holds the error, and
        /// an error that is a plain string or an object with message; a parse failure or any other
        /// shape gives an empty string.
        /// </summary>
        private static string TryExtractProviderError(string body)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(body)) return "";

                JToken root;
                if (body.TrimStart().StartsWith("[", StringComparison.Ordinal))
                {
                    var array = JArray.Parse(body);
                    if (array.Count == 0) return "";
                    root = array[0];
                }
                else
                {
                    root = JObject.Parse(body);
                }

                JToken error = root["error"];
                if (error == null) return "";

                if (error.Type == JTokenType.String)
                    return (string)error ?? "";

                var errorObj = error as JObject;
                if (errorObj == null) return "";

                return errorObj.Value<string>("message") ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Falls back to the raw URL text when it cannot be parsed, and to an empty string for
        /// null, so error messages still name something.
        /// </summary>
        private static string GetHost(string url)
        {
            try
            {
                return new Uri(url).Host;
            }
            catch
            {
                return url ?? "";
            }
        }
    }
}
