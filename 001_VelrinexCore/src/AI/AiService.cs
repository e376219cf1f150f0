using Velrinex.Core.Libraries;
using Velrinex.Core.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace Velrinex.Core.AI
{
    /// <summary>
    /// Review effort level for AI requests.
    /// </summary>
    public enum AiReviewEffort { Default, Low, Medium, High, ExtraHigh, Max, Minimal, Off = Default }

    /// <summary>
    /// AI processing mode.
    /// </summary>
    public enum AiProcessingMode { Standard, Batch, Flex, Fast, Priority = Fast }

    /// <summary>AI provider identifier</summary>
    public enum AiProvider { Anthropic, OpenAI, Gemini, Local, LocalOpenAiCompatible = Local }

    /// <summary>Confidence bucket for AI findings.</summary>
    public enum AiFindingDisposition { Other, Confirmed, Possible }

    /// <summary>Disposition bucket used by AI metric-conflict reports.</summary>
    public enum AiMetricConflictDisposition { Confirmed, Possible, MissingContext = Possible }

    /// <summary>
    /// Values are explicit, so stored or compared numbers stay fixed if members are reordered;
    /// Invalid is zero and so is the default of an unset field.
    /// </summary>
    internal enum LocalEndpointScope
    {
        Invalid = 0,
        Loopback = 1,
        PrivateNetwork = 2,
        PublicNetwork = 3,
    }

    /// <summary>
    /// Explicit values keep persisted settings stable; StrictSchema is zero and therefore the
    /// default when nothing is set.
    /// </summary>
    internal enum LocalStructuredOutputMode
    {
        StrictSchema = 0,
        JsonSchema = StrictSchema,
        JsonObject = 1,
        /// <summary>
        /// PromptOnly relies on the prompt alone to shape the reply, so replies in this mode need
        /// parsing that tolerates malformed JSON.
        /// </summary>
        PromptOnly = 2
    }
}
