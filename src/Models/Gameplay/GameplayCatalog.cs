/*
 * Defines immutable records that map a gameplay catalog's snake_case JSON to C# objects through
 * System.Text.Json: rules, the selectors they refer to, recipe entries and recipe settings.
 * Properties marked required must appear in the input, or deserialization throws. Optional
 * properties stay null when absent and are left out when written, so a round trip omits them
 * rather than emitting nulls.
 */
using System.Text.Json.Serialization;

namespace FCModHub.Models.Gameplay;

/// <summary>
/// Both members are optional, so an empty JSON object deserializes to a selector whose Role and
/// OptionIds are both null.
/// </summary>
public sealed record GameplaySelector
{
    [JsonPropertyName("role")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Role { get; init; }

    [JsonPropertyName("option_ids")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? OptionIds { get; init; }
}

/// <summary>
/// Every rule must supply the six JsonRequired properties. The rest are optional fields that stay
/// null unless the JSON supplies them, and nothing here checks which of them a given Kind uses.
/// </summary>
public sealed record GameplayRule
{
    [JsonPropertyName("recipe_ids")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? RecipeIds { get; init; }

    [JsonPropertyName("rule_id")]
    [JsonRequired]
    public string RuleId { get; init; } = string.Empty;

    [JsonPropertyName("kind")]
    [JsonRequired]
    public string Kind { get; init; } = string.Empty;

    [JsonPropertyName("severity")]
    [JsonRequired]
    public string Severity { get; init; } = string.Empty;

    [JsonPropertyName("basis")]
    [JsonRequired]
    public string Basis { get; init; } = string.Empty;

    [JsonPropertyName("message")]
    [JsonRequired]
    public string Message { get; init; } = string.Empty;

    /// <summary>
    /// The empty default applies only to objects built in code; when reading JSON, JsonRequired
    /// makes a missing evidence_refs an error instead of an empty list.
    /// </summary>
    [JsonPropertyName("evidence_refs")]
    [JsonRequired]
    public IReadOnlyList<string> EvidenceRefs { get; init; } = [];

    [JsonPropertyName("selector")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GameplaySelector? Selector { get; init; }

    /// <summary>
    /// Min and Max are nullable, so a missing bound stays distinct from a bound of zero.
    /// </summary>
    [JsonPropertyName("min")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Min { get; init; }

    [JsonPropertyName("max")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Max { get; init; }

    [JsonPropertyName("subject")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GameplaySelector? Subject { get; init; }

    [JsonPropertyName("required_option_ids")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? RequiredOptionIds { get; init; }

    [JsonPropertyName("left")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? Left { get; init; }

    [JsonPropertyName("right")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? Right { get; init; }

    [JsonPropertyName("before")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? Before { get; init; }

    [JsonPropertyName("after")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? After { get; init; }

    [JsonPropertyName("key")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Key { get; init; }

    [JsonPropertyName("value")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Value { get; init; }
}

public sealed record GameplayRecipeEntry
{
    [JsonPropertyName("option_id")]
    [JsonRequired]
    public string OptionId { get; init; } = string.Empty;

    /// <summary>
    /// A bool defaults to false, so JsonRequired is what stops an omitted required flag from
    /// silently reading as false.
    /// </summary>
    [JsonPropertyName("required")]
    [JsonRequired]
    public bool Required { get; init; }

    [JsonPropertyName("reason")]
    [JsonRequired]
    public string Reason { get; init; } = string.Empty;
}

/// <summary>
/// All three members are required, so a setting without evidence_refs fails to deserialize.
/// </summary>
public sealed record GameplayRecipeSetting
{
    [JsonPropertyName("key")]
    [JsonRequired]
    public string Key { get; init; } = string.Empty;

    [JsonPropertyName("value")]
    [JsonRequired]
    public string Value { get; init; } = string.Empty;

    [JsonPropertyName("evidence_refs")]
    [JsonRequired]
    public IReadOnlyList<string> EvidenceRefs { get; init; } = [];
}
