/*
 * Parses and checks the gameplay catalog index and single collection records against a fixed JSON
 * contract, and raises GameplayReleaseException with a short error code on any mismatch.
 * Deserialize and DeserializeCollection both confirm the bytes are valid UTF-8 and parse them into
 * a JsonDocument so CheckJson can reject repeated member names. They then bind the bytes with the
 * shared read-only JsonOptions and run the field rules. Validate walks the index and calls
 * ValidateCollection for each entry, which relies on the slug, identifier, digest, date and text
 * checks below. SerializeCollection runs the same field checks before writing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using FCModHub.Services.Gameplay;

namespace FCModHub.Models.Gameplay;

internal static class GameplayCatalogContract
{
    /// <summary>
    /// Required value of schema_version in the index and in every indexed release; after that check
    /// it also forms the /v2/ prefix of each release URL.
    /// </summary>
    public const int SchemaVersion = 2;
    /// <summary>
    /// 256 KiB is 262,144 bytes; Deserialize rejects larger input before decoding anything.
    /// </summary>
    public const int MaxIndexBytes = 256 * 1024;
    /// <summary>
    /// 4 MiB is 4,194,304 bytes, the upper bound for a release's size_bytes; the lower bound is 1.
    /// </summary>
    public const int MaxReleaseBytes = 4 * 1024 * 1024;
    public const string IndexSchemaSha256 = "89c50356880af5fbaa13a06726f051d0f03408b425246f09a26f3c8378174652";
    /// <summary>
    /// ValidateCollection rejects any release whose schema_sha256 is not exactly this string,
    /// compared ordinally.
    /// </summary>
    public const string SupportedReleaseSchemaSha256 = "ca65256c15c417d35192dd6bbe3fe6727aa2604e49afd8f8f1588807e6b755a7";
    /// <summary>
    /// Throws DecoderFallbackException on ill-formed UTF-8 instead of substituting U+FFFD, which is
    /// how the parse paths detect bad encoding; it writes no byte order mark.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
    /// <summary>
    /// Lowercase ASCII words joined by single hyphens, such as "alpha-2". \z anchors at the true
    /// end, so a trailing newline fails, which $ would allow. Each match is limited to 100 ms.
    /// </summary>
    private static readonly Regex SlugPattern = new(@"^[a-z0-9]+(?:-[a-z0-9]+)*\z", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    /// <summary>
    /// Requires at least two slash-separated segments, and the words in each may be joined by -, _
    /// or ., such as "alpha/pack_1.b"; a leading, trailing or doubled separator fails.
    /// </summary>
    private static readonly Regex NamespacedIdPattern = new(@"^[a-z0-9]+(?:[-_.][a-z0-9]+)*(?:/[a-z0-9]+(?:[-_.][a-z0-9]+)*)+\z", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    /// <summary>
    /// Exactly 64 lowercase hex digits; uppercase digests fail.
    /// </summary>
    private static readonly Regex Sha256Pattern = new(@"^[0-9a-f]{64}\z", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// Built once and frozen, so every caller shares the same strict settings and none can change
    /// them.
    /// </summary>
    internal static JsonSerializerOptions JsonOptions { get; } = CreateJsonOptions();

    /// <summary>
    /// Parses index bytes in stages: size limit, strict UTF-8 decode, a JsonDocument pass for
    /// duplicate keys, typed binding, then Validate. Each stage throws on failure, so a returned
    /// value has passed all of them.
    /// </summary>
    public static GameplayCatalogIndex Deserialize(ReadOnlySpan<byte> utf8)
    {
        if (utf8.Length > MaxIndexBytes)
        {
            throw Error("index_too_large", "The gameplay collection index exceeds 256 KiB.");
        }

        try
        {
            // Only the exception matters; the count is discarded.
            StrictUtf8.GetCharCount(utf8);
            // The span is copied to an array because JsonDocument.Parse takes memory, not a span;
            // depth is capped at 12, matching JsonOptions.
            using var document = JsonDocument.Parse(utf8.ToArray(), new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 12,
            });
            // Runs before binding so a repeated member name is reported as duplicate_json_key.
            CheckJson(document.RootElement);
            // Binding throws JsonException for a missing required member, an unknown member or a
            // quoted number; a JSON null root returns null and is mapped to invalid_index.
            var value = JsonSerializer.Deserialize<GameplayCatalogIndex>(utf8, JsonOptions)
                ?? throw Error("invalid_index", "The gameplay collection index must be an object.");
            Validate(value);
            return value;
        }
        catch (GameplayReleaseException)
        {
            // Errors that already carry a specific code, such as index_too_large or
            // duplicate_json_key, pass through unchanged instead of being rewrapped as
            // invalid_index.
            throw;
        }
        catch (Exception exception) when (exception is JsonException or DecoderFallbackException or InvalidOperationException or FormatException)
        {
            // Parser, decoder and binding failures become invalid_index, with the original kept as
            // the inner exception; other exception types propagate as they are.
            throw Error("invalid_index", "The gameplay collection index is malformed or unsupported.", exception);
        }
    }

    /// <summary>
    /// Checks an already bound index: schema version 2, a non-default generated time, 1 to 256
    /// collections each valid on its own, and collection IDs unique under ordinal comparison. A
    /// null index is reported as an unsupported schema.
    /// </summary>
    public static void Validate(GameplayCatalogIndex value)
    {
        if (value == null || value.SchemaVersion != SchemaVersion)
        {
            throw Error("unsupported_index_schema", "This gameplay collection index version is unsupported.");
        }

        ValidateUtc(value.GeneratedAtUtc, "generated_at_utc");
        if (value.Collections == null || value.Collections.Count < 1 || value.Collections.Count > 256)
        {
            throw Error("invalid_index", "The gameplay index must contain 1 to 256 collections.");
        }

        var identifiers = new HashSet<string>(StringComparer.Ordinal);
        for (var index = 0; index < value.Collections.Count; index++)
        {
            // A null array entry is caught here, before ValidateCollection would dereference it.
            var collection = value.Collections[index]
                ?? throw Error("invalid_index", $"collections[{index}] must be an object.");
            ValidateCollection(collection, $"collections[{index}]");
            if (collection.Current.SchemaVersion != value.SchemaVersion)
            {
                throw Error("invalid_index", "Every indexed release must match the index schema version.");
            }

            if (!identifiers.Add(collection.CollectionId))
            {
                throw Error("invalid_index", "Collection IDs must be unique.");
            }
        }
    }

    /// <summary>
    /// Validates one collection record, and path prefixes every error so a failure names its field,
    /// for example collections[3].current.url. The checks run in order, so the namespace test below
    /// can rely on both IDs already matching their patterns.
    /// </summary>
    internal static void ValidateCollection(GameplayCollection collection, string path = "collection")
    {
        ValidateSlug(collection.CollectionId, path + ".collection_id");
        ValidateText(collection.DisplayName, 160, path + ".display_name");
        ValidateSlug(collection.ModderId, path + ".modder_id");
        ValidateText(collection.ModderName, 160, path + ".modder_name");
        var current = collection.Current ?? throw Error("invalid_index", path + ".current must be an object.");
        ValidateNamespacedId(current.ReleaseId, path + ".current.release_id");
        // The trailing slash keeps modder "alpha" from matching a release in the "alphabet/"
        // namespace; with modder_id "alpha", "alpha/pack-1" passes.
        if (!current.ReleaseId.StartsWith(collection.ModderId + "/", StringComparison.Ordinal))
        {
            throw Error("invalid_index", path + ".current.release_id has the wrong modder namespace.");
        }

        if (current.SchemaVersion != SchemaVersion)
        {
            throw Error("unsupported_release_schema", "The indexed gameplay release schema is unsupported.");
        }

        ValidateText(current.Game, 160, path + ".current.game");
        ValidateText(current.GameBuild, 160, path + ".current.game_build");
        ValidateText(current.ModVersion, 160, path + ".current.mod_version");
        ValidateSha256(current.ContentSha256, path + ".current.content_sha256");
        ValidateSha256(current.SchemaSha256, path + ".current.schema_sha256");
        if (!string.Equals(current.SchemaSha256, SupportedReleaseSchemaSha256, StringComparison.Ordinal))
        {
            throw Error("unsupported_release_schema", "The indexed gameplay release contract is unsupported.");
        }

        // Accepts 1 through 4,194,304 bytes inclusive.
        if (current.SizeBytes is < 1 or > MaxReleaseBytes)
        {
            throw Error("invalid_index", path + ".current.size_bytes is outside the supported range.");
        }

        ValidateUtc(current.PublishedAtUtc, path + ".current.published_at_utc");
        // For schema version 2 and digest d this is "/v2/gameplay/releases/d", which ties the URL
        // to the content digest checked above.
        var expectedUrl = $"/v{current.SchemaVersion}/gameplay/releases/{current.ContentSha256}";
        if (!string.Equals(current.Url, expectedUrl, StringComparison.Ordinal))
        {
            throw Error("invalid_index", path + ".current.url does not match its content digest.");
        }
    }

    /// <summary>
    /// Validates before writing, so an invalid record throws with its field path instead of being
    /// serialized.
    /// </summary>
    internal static byte[] SerializeCollection(GameplayCollection collection)
    {
        ValidateCollection(collection);
        return JsonSerializer.SerializeToUtf8Bytes(collection, JsonOptions);
    }

    /// <summary>
    /// Reads back a single collection record with the same UTF-8, duplicate-key, binding and field
    /// checks as Deserialize. Parsing and binding failures are reported as invalid_cache, while
    /// field-rule failures from ValidateCollection keep their own codes.
    /// </summary>
    internal static GameplayCollection DeserializeCollection(ReadOnlySpan<byte> bytes)
    {
        try
        {
            StrictUtf8.GetCharCount(bytes);
            using var document = JsonDocument.Parse(bytes.ToArray());
            CheckJson(document.RootElement);
            var value = JsonSerializer.Deserialize<GameplayCollection>(bytes, JsonOptions)
                ?? throw Error("invalid_cache", "The cached gameplay collection is invalid.");
            ValidateCollection(value);
            return value;
        }
        catch (GameplayReleaseException)
        {
            throw;
        }
        catch (Exception exception) when (exception is JsonException or DecoderFallbackException or InvalidOperationException or FormatException)
        {
            throw Error("invalid_cache", "The cached gameplay collection is invalid.", exception);
        }
    }

    /// <summary>
    /// Slugs are 1 to 64 characters; the length test runs before the regex.
    /// </summary>
    private static void ValidateSlug(string value, string path)
    {
        if (value == null || value.Length is < 1 or > 64 || !SlugPattern.IsMatch(value))
        {
            throw Error("invalid_index", path + " must be a lowercase slug.");
        }
    }

    /// <summary>
    /// Identifiers are 3 to 192 characters; 3 is the shortest possible match, such as "a/b".
    /// </summary>
    private static void ValidateNamespacedId(string value, string path)
    {
        if (value == null || value.Length is < 3 or > 192 || !NamespacedIdPattern.IsMatch(value))
        {
            throw Error("invalid_index", path + " must be a namespaced identifier.");
        }
    }

    private static void ValidateSha256(string value, string path)
    {
        if (value == null || !Sha256Pattern.IsMatch(value))
        {
            throw Error("invalid_index", path + " must be a lowercase SHA-256 digest.");
        }
    }

    /// <summary>
    /// Only the default value (year 1, offset zero) is rejected; any other instant passes.
    /// </summary>
    private static void ValidateUtc(DateTimeOffset value, string path)
    {
        if (value == default)
        {
            throw Error("invalid_index", path + " must be an RFC 3339 date-time.");
        }
    }

    /// <summary>
    /// Counts Unicode scalars, not UTF-16 units, so a character outside the BMP counts once. C0
    /// controls other than tab, LF and CR are rejected, as are DEL and the C1 range 0x7F to 0x9F.
    /// Text made only of whitespace or U+FEFF counts as blank and is rejected too.
    /// </summary>
    private static void ValidateText(string value, int maxScalars, string path)
    {
        if (value == null)
        {
            throw Error("invalid_index", path + " must be text.");
        }

        var hasVisibleText = false;
        var scalars = 0;
        foreach (var rune in value.EnumerateRunes())
        {
            scalars++;
            // Fails as soon as maxScalars + 1 scalars are seen, for example at the 161st under a
            // limit of 160, without scanning the rest.
            if (scalars > maxScalars)
            {
                throw Error("invalid_index", path + " is too long.");
            }

            var scalar = rune.Value;
            if (scalar < 32 && scalar is not (9 or 10 or 13)
                || scalar is >= 0x7F and <= 0x9F)
            {
                throw Error("invalid_index", path + " contains a disallowed control character.");
            }

            // U+FEFF is excluded explicitly so a lone byte order mark still counts as blank.
            hasVisibleText |= !Rune.IsWhiteSpace(rune) && scalar != 0xFEFF;
        }

        if (!hasVisibleText)
        {
            throw Error("invalid_index", path + " must not be blank.");
        }
    }

    /// <summary>
    /// Recursively walks objects and arrays and throws duplicate_json_key on the first member name
    /// repeated within one object; the same name in different objects is allowed. Strings, numbers
    /// and literals are not inspected.
    /// </summary>
    private static void CheckJson(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                var names = new HashSet<string>(StringComparer.Ordinal);
                foreach (var property in element.EnumerateObject())
                {
                    if (!names.Add(property.Name))
                    {
                        throw Error("duplicate_json_key", "Duplicate JSON members are not allowed.");
                    }

                    CheckJson(property.Value);
                }
                break;
            case JsonValueKind.Array:
                foreach (var child in element.EnumerateArray())
                {
                    CheckJson(child);
                }
                break;
        }
    }

    /// <summary>
    /// Strict binding: exact-case member names, unknown members rejected, numbers accepted only as
    /// JSON numbers, null properties written rather than omitted, and depth capped at 12.
    /// </summary>
    private static JsonSerializerOptions CreateJsonOptions()
    {
        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = false,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
            NumberHandling = JsonNumberHandling.Strict,
            DefaultIgnoreCondition = JsonIgnoreCondition.Never,
            AllowTrailingCommas = false,
            ReadCommentHandling = JsonCommentHandling.Disallow,
            MaxDepth = 12,
            Converters = { new StrictUtcDateTimeOffsetConverter() },
        };
        // Freezing the options requires a type resolver; populateMissingResolver supplies the
        // default reflection resolver instead of throwing.
        options.MakeReadOnly(populateMissingResolver: true);
        return options;
    }

    private static GameplayReleaseException Error(string code, string message, Exception? inner = null)
        => new(code, message, inner);

    /// <summary>
    /// Read accepts only a JSON string of at most 64 characters that Utf8JsonReader can parse as a
    /// DateTimeOffset; a number or null token fails with JsonException, which the callers wrap.
    /// </summary>
    private sealed class StrictUtcDateTimeOffsetConverter : JsonConverter<DateTimeOffset>
    {
        public override DateTimeOffset Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType != JsonTokenType.String)
            {
                throw new JsonException("A UTC date-time string is required.");
            }

            var text = reader.GetString();
            if (text == null || text.Length > 64 || !reader.TryGetDateTimeOffset(out var value))
            {
                throw new JsonException("An RFC 3339 date-time is required.");
            }

            return value;
        }

        public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options)
        {
            // Always converts to UTC and writes seven fractional digits with a Z suffix.
            writer.WriteStringValue(value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture));
        }
    }
}
