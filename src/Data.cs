/*
 * Declares the JSON shapes for agent state and updates, device compliance status with its checks,
 * remediation and antivirus policy, and Entra tenant lookups. Each property maps to a snake_case
 * JSON key through JsonPropertyName. Members marked required must be present when System.Text.Json
 * deserializes the object, or deserialization throws.
 */
using System.Text.Json.Serialization;

namespace Ensure
{
    public class AgentInfo
    {
        [JsonPropertyName("has_sent")]
        public bool HasSent { get; set; }

        [JsonPropertyName("last_sent")]
        [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.IsoDateTimeConverter))]
        public DateTime LastSent { get; set; }

        [JsonPropertyName("version")]
        public required string Version { get; set; }

        [JsonPropertyName("ingress_url")]
        public required string IngressURL { get; set; }

        [JsonPropertyName("has_update")]
        public bool HasUpdate { get; set; }

        [JsonPropertyName("latest_version")]
        public string? LatestVersion { get; set; }
    }

    public class AgentStatus
    {
        [JsonPropertyName("temporary_id")]
        public required string TemporaryId { get; set; }
    }

    public class AVPolicy
    {
        /// <summary>
        /// Through System.Text.Json, each dynamic value arrives as a JsonElement, so readers must
        /// inspect it as JSON rather than as a typed object.
        /// </summary>
        [JsonPropertyName("windows")]
        public Dictionary<string, dynamic>? Windows { get; set; }
    }

    public class Policy
    {
        [JsonPropertyName("antivirus")]
        public AVPolicy? Antivirus { get; set; }
    }

    public class Remediation
    {
        [JsonPropertyName("text")]
        public required string Text { get; set; }

        [JsonPropertyName("link")]
        public required string Link { get; set; }

        [JsonPropertyName("help")]
        public required string Help { get; set; }
    }

    public class Check
    {
        [JsonPropertyName("name")]
        public required string Name { get; set; }

        [JsonPropertyName("display_name")]
        public string? DisplayName { get; set; }

        [JsonPropertyName("compliant")]
        public bool Compliant { get; set; }

        [JsonPropertyName("remediation")]
        public Remediation? Remediation { get; set; }

        [JsonPropertyName("extra")]
        public string[]? Extra { get; set; }
    }

    public class DeviceStatus
    {
        [JsonPropertyName("message")]
        public required string Message { get; set; }

        /// <summary>
        /// Starts as an empty array, so a response without a "checks" key yields no checks instead
        /// of null.
        /// </summary>
        [JsonPropertyName("checks")]
        public Check[] Checks { get; set; } = [];

        [JsonPropertyName("policy")]
        public Policy? Policy { get; set; }
    }

    public class EntraCheck
    {
        [JsonPropertyName("code")]
        public int Code { get; set; }
    }

    /// <summary>
    /// The property: target puts each name mapping on the generated property rather than the
    /// constructor parameter.
    /// </summary>
    public sealed record TenantInfo(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("policy_id")] int PolicyId,
        [property: JsonPropertyName("policy_name")] string PolicyName
    );

    public class EntraTenantsResponse
    {
        [JsonPropertyName("tenants")]
        public TenantInfo[] Tenants { get; set; } = [];
    }

    public class UpdateCheck
    {
        [JsonPropertyName("url")]
        public required string URL { get; set; }

        [JsonPropertyName("version")]
        public required string Version { get; set; }
    }
}
