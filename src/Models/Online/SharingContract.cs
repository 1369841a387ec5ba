/*
 * Defines the version 1 JSON contract for sharing presets: converting between the local Preset
 * model and the shared DTOs, checking every field, serializing create requests, and reading
 * responses. Outgoing data passes Validate and then the 64 KiB limit. Incoming bytes pass the size
 * limit, strict UTF-8 decoding, a tree walk that rejects duplicate members and bad text, typed
 * binding with the read-only JsonOptions, and a per-type check in ValidateMessage. Share codes are
 * normalized to eight characters from CrockfordAlphabet, and a create request carries the SHA-256
 * hash of a random 32-byte revocation secret. Failures surface as SharingContractException with a
 * short code.
 */
using System.Buffers;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace FCModHub.Models.Online;

public static class SharingContract
{
    public const int SchemaVersion = 1;
    /// <summary>
    /// 64 KiB; it limits whole serialized messages in both directions and is also the scalar cap
    /// for any JSON string or member name.
    /// </summary>
    public const int MaxUploadBytes = 65_536;
    /// <summary>
    /// Upper bound on options per preset; zero options is allowed.
    /// </summary>
    public const int MaxOptions = 500;
    /// <summary>
    /// 30 days in seconds (30 × 86,400); a service config must report this value or
    /// LegacyTtlSeconds.
    /// </summary>
    public const int TtlSeconds = 2_592_000;
    /// <summary>
    /// 7 days in seconds (7 × 86,400), the other TTL a config may report.
    /// </summary>
    public const int LegacyTtlSeconds = 604_800;
    /// <summary>
    /// 32 symbols: the digits and the uppercase letters without I, L, O and U; ValidateCode
    /// requires every code character to be one of these.
    /// </summary>
    public const string CrockfordAlphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    /// <summary>
    /// Throws on ill-formed UTF-8 rather than replacing it, so Deserialize can reject bad encoding.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>
    /// Accepts YYYY-MM-DDTHH:MM:SS with an optional fraction of 1 to 7 digits and a mandatory Z.
    /// (?![\s\S]) requires the string to end there, so a trailing newline is rejected. Day values
    /// up to 31 pass for every month, so the later TryParse is what rejects impossible dates.
    /// </summary>
    private static readonly Regex UtcTimestampPattern = new(
        @"^[0-9]{4}-(?:0[1-9]|1[0-2])-(?:0[1-9]|[12][0-9]|3[01])T(?:[01][0-9]|2[0-3]):[0-5][0-9]:[0-5][0-9](?:\.[0-9]{1,7})?Z(?![\s\S])",
        RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(100));

    public static JsonSerializerOptions JsonOptions { get; } = CreateJsonOptions();

    private static JsonSerializerOptions CreateJsonOptions()
    {
        JsonSerializerOptions options = new()
        {
            PropertyNameCaseInsensitive = false,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
            NumberHandling = JsonNumberHandling.Strict,
            DefaultIgnoreCondition = JsonIgnoreCondition.Never,
            AllowTrailingCommas = false,
            ReadCommentHandling = JsonCommentHandling.Disallow,
            MaxDepth = 16,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };
        // Replaces the built-in int handling for every int property bound with these options.
        options.Converters.Add(new StrictIntegerConverter());
        options.Converters.Add(new UtcTimestampConverter());
        // Freezes the shared options; populateMissingResolver fills in the default reflection
        // resolver, without which freezing throws.
        options.MakeReadOnly(populateMissingResolver: true);
        return options;
    }

    /// <summary>
    /// Copies a preset into the wire DTO and validates the result, so a preset that breaks any
    /// limit throws here rather than at upload. A null entry in options throws from inside the
    /// Select when ToArray runs it.
    /// </summary>
    public static SharedPresetV1 FromPreset(Preset preset)
    {
        ArgumentNullException.ThrowIfNull(preset);
        if (preset.Options is null)
        {
            throw Invalid("preset.options", "must be an array");
        }

        SharedPresetV1 shared = new()
        {
            Name = preset.Name,
            Curator = preset.Curator,
            Description = preset.Description,
            Options = preset.Options.Select(option => option is null
                ? throw Invalid("preset.options", "must not contain null entries")
                : new SharedModOptionV1
                {
                    Name = option.Name,
                    Comment = option.Comment,
                    Separator = option.Separator,
                    Tag = option.Tag,
                    Modder = option.Modder
                }).ToArray().AsReadOnly()
        };
        Validate(shared);
        return shared;
    }

    /// <summary>
    /// Validates first, so only contract-valid data is copied; target becomes TargetFmmProfile, and
    /// the options are copied into a new list.
    /// </summary>
    public static Preset ToPreset(SharedPresetV1 preset, string target)
    {
        Validate(preset);
        ArgumentNullException.ThrowIfNull(target);
        return new Preset
        {
            Name = preset.Name,
            Curator = preset.Curator,
            Description = preset.Description,
            TargetFmmProfile = target,
            Options = preset.Options.Select(option => new ModOption
            {
                Name = option.Name,
                Comment = option.Comment,
                Separator = option.Separator,
                Tag = option.Tag,
                Modder = option.Modder
            }).ToList()
        };
    }

    /// <summary>
    /// Limits in Unicode scalars are: name 120, single line and not blank; curator 160; description
    /// 8,000; and up to 500 options. Each option allows name 512, single line and not blank;
    /// comment 4,000; tag 512; and modder 512 or null. Curator, description, comment and tag may be
    /// empty but not null. Separator is copied by the converters but not checked here.
    /// </summary>
    public static void Validate(SharedPresetV1 preset)
    {
        if (preset is null)
        {
            throw Invalid("preset", "must be an object");
        }

        ValidateText(preset.Name, 120, "preset.name", singleLine: true, nonblank: true);
        ValidateText(preset.Curator, 160, "preset.curator");
        ValidateText(preset.Description, 8_000, "preset.description");
        if (preset.Options is null || preset.Options.Count > MaxOptions)
        {
            throw Invalid("preset.options", $"must be an array with at most {MaxOptions} entries");
        }

        for (int index = 0; index < preset.Options.Count; ++index)
        {
            SharedModOptionV1? option = preset.Options[index];
            string field = $"preset.options[{index}]";
            if (option is null)
            {
                throw Invalid(field, "must be an object");
            }

            ValidateText(option.Name, 512, field + ".name", singleLine: true, nonblank: true);
            ValidateText(option.Comment, 4_000, field + ".comment");
            ValidateText(option.Tag, 512, field + ".tag");
            ValidateText(option.Modder, 512, field + ".modder", nullable: true);
        }
    }

    public static void Validate(ShareCreateRequest request)
    {
        if (request is null)
        {
            throw Invalid("request", "must be an object");
        }

        ValidateVersion(request.SchemaVersion);
        // Must be exactly 64 lowercase hex digits, the form HashRevocationSecret produces;
        // uppercase digests fail.
        if (request.RevocationHash is null ||
            request.RevocationHash.Length != 64 ||
            request.RevocationHash.Any(static c => c is not ((>= '0' and <= '9') or (>= 'a' and <= 'f'))))
        {
            throw Invalid("revocation_hash", "must be a lowercase SHA-256 digest");
        }

        Validate(request.Preset);
    }

    /// <summary>
    /// Size is checked after serialization because the limit applies to the encoded bytes, which
    /// depend on escaping.
    /// </summary>
    public static byte[] SerializeCreateRequest(ShareCreateRequest request)
    {
        Validate(request);
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(request, JsonOptions);
        EnsureByteLimit(bytes.Length);
        return bytes;
    }

    /// <summary>
    /// Rejects oversize input before decoding, checks UTF-8, walks the parsed tree, binds as T, and
    /// then runs ValidateMessage for the bound value's runtime type. A type that ValidateMessage
    /// does not list fails with unsupported_contract even when binding succeeded.
    /// </summary>
    public static T Deserialize<T>(ReadOnlySpan<byte> utf8)
    {
        EnsureByteLimit(utf8.Length);
        try
        {
            // Only the exception matters; the count is discarded.
            _ = StrictUtf8.GetCharCount(utf8);
            using JsonDocument document = JsonDocument.Parse(
                utf8.ToArray(),
                new JsonDocumentOptions
                {
                    MaxDepth = 16,
                    AllowTrailingCommas = false,
                    CommentHandling = JsonCommentHandling.Disallow
                });
            // Runs before binding so duplicate members and invalid text are reported with their
            // own codes.
            CheckJson(document.RootElement);
            T value = JsonSerializer.Deserialize<T>(utf8, JsonOptions) ??
                throw Invalid("response", "must not be null");
            ValidateMessage(value);
            return value;
        }
        catch (SharingContractException)
        {
            // Errors already raised by this contract keep their codes; the filter below wraps
            // parser, decoder and binder failures as invalid_json.
            throw;
        }
        catch (Exception ex) when (
            ex is JsonException or InvalidOperationException or DecoderFallbackException or FormatException)
        {
            throw new SharingContractException("invalid_json", "The sharing response does not match the v1 JSON contract.", ex);
        }
    }

    /// <summary>
    /// Trims, drops a hyphen at index 4 of a nine-character input, rejects non-ASCII, uppercases
    /// and validates. For example " abcd-efgh " trims to "abcd-efgh", becomes "abcdefgh", then
    /// "ABCDEFGH". A hyphen anywhere else, or a letter outside the alphabet such as I, fails.
    /// </summary>
    public static string NormalizeCode(string code)
    {
        if (code is null)
        {
            throw InvalidCode();
        }

        string normalized = code.Trim();
        if (normalized.Length == 9 && normalized[4] == '-')
        {
            normalized = normalized.Remove(4, 1);
        }

        // Checked before ToUpperInvariant so a non-ASCII letter that uppercases to an ASCII one
        // cannot pass.
        if (normalized.Any(static character => character > 127))
        {
            throw InvalidCode();
        }

        normalized = normalized.ToUpperInvariant();
        ValidateCode(normalized);
        return normalized;
    }

    /// <summary>
    /// Normalizes first, then inserts a hyphen after the fourth character, so "abcdefgh" becomes
    /// "ABCD-EFGH".
    /// </summary>
    public static string FormatCode(string code)
    {
        string normalized = NormalizeCode(code);
        return normalized.Insert(4, "-");
    }

    /// <summary>
    /// 32 bytes from the cryptographic generator, encoded as 43 base64url characters with no
    /// padding.
    /// </summary>
    public static string CreateRevocationSecret()
    {
        byte[] secret = RandomNumberGenerator.GetBytes(32);
        return EncodeBase64Url(secret);
    }

    /// <summary>
    /// Accepts only the exact form CreateRevocationSecret produces. It returns the lowercase hex
    /// SHA-256, 64 characters, of the secret's text rather than of the decoded bytes.
    /// </summary>
    public static string HashRevocationSecret(string secret)
    {
        if (secret is null ||
            secret.Length != 43 ||
            secret.Any(static c => c is not ((>= '0' and <= '9') or (>= 'A' and <= 'Z') or
                (>= 'a' and <= 'z') or '-' or '_')))
        {
            throw Invalid("revocation secret", "must be 32 random bytes encoded as canonical base64url");
        }

        // 32 bytes encode to 44 base64 characters ending in one '='. Restoring that padding after
        // mapping - and _ back lets FromBase64String decode the 43-character form.
        byte[] bytes = Convert.FromBase64String(secret.Replace('-', '+').Replace('_', '/') + '=');
        // 43 characters hold 258 bits for 256 bits of data, so the last character has 2 unused
        // bits. Re-encoding and comparing rejects a secret whose unused bits are not zero, leaving
        // exactly one accepted spelling per 32-byte value.
        if (bytes.Length != 32 || EncodeBase64Url(bytes) != secret)
        {
            throw Invalid("revocation secret", "must use canonical base64url encoding");
        }

        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(secret))).ToLowerInvariant();
    }

    /// <summary>
    /// Standard base64 with the padding removed and + and / replaced by - and _.
    /// </summary>
    private static string EncodeBase64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Besides rejecting a member name repeated within one object, this runs ValidateText on every
    /// member name and string value with no blank or single-line rule. Control characters are
    /// therefore rejected anywhere in the message.
    /// </summary>
    private static void CheckJson(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                HashSet<string> names = new(StringComparer.Ordinal);
                foreach (JsonProperty property in element.EnumerateObject())
                {
                    ValidateText(property.Name, MaxUploadBytes, "JSON member name");
                    if (!names.Add(property.Name))
                    {
                        throw new SharingContractException("duplicate_json_key", "Duplicate JSON object members are not allowed.");
                    }

                    CheckJson(property.Value);
                }

                break;
            case JsonValueKind.Array:
                foreach (JsonElement item in element.EnumerateArray())
                {
                    CheckJson(item);
                }

                break;
            case JsonValueKind.String:
                ValidateText(element.GetString(), MaxUploadBytes, "JSON string");
                break;
        }
    }

    /// <summary>
    /// Chooses rules by the bound value's runtime type; receipts and responses need schema version
    /// 1, a valid code, and UTC dates with expiry after creation.
    /// </summary>
    private static void ValidateMessage(object value)
    {
        switch (value)
        {
            case SharedPresetV1 preset:
                Validate(preset);
                break;
            case ShareCreateRequest request:
                Validate(request);
                break;
            case ShareReceipt receipt:
                ValidateVersion(receipt.SchemaVersion);
                ValidateCode(receipt.Code);
                ValidateDates(receipt.CreatedAt, receipt.ExpiresAt);
                break;
            case SharedPresetResponse response:
                ValidateVersion(response.SchemaVersion);
                ValidateCode(response.Code);
                ValidateDates(response.CreatedAt, response.ExpiresAt);
                Validate(response.Preset);
                break;
            case SharingConfig config:
                ValidateVersion(config.SchemaVersion);
                // Accepts only an environment of exactly "staging", a TTL of 2,592,000 or 604,800
                // seconds, and limits equal to the local MaxUploadBytes and MaxOptions.
                if (config.Environment != "staging" ||
                    config.TtlSeconds is not (TtlSeconds or LegacyTtlSeconds) ||
                    config.MaxUploadBytes != MaxUploadBytes ||
                    config.MaxOptions != MaxOptions)
                {
                    throw Invalid("config", "does not describe the supported staging v1 service");
                }

                break;
            case SharingErrorResponse error:
                if (error.Error is null)
                {
                    throw Invalid("error", "must be an object");
                }

                // All three error fields must be non-blank; code and request_id must also be
                // single-line.
                ValidateText(error.Error.Code, 64, "error.code", singleLine: true, nonblank: true);
                ValidateText(error.Error.Message, 2_000, "error.message", nonblank: true);
                ValidateText(error.Error.RequestId, 128, "error.request_id", singleLine: true, nonblank: true);
                break;
            default:
                throw new SharingContractException("unsupported_contract", "This type is not a sharing v1 message.");
        }
    }

    private static void ValidateVersion(int version)
    {
        if (version != SchemaVersion)
        {
            throw new SharingContractException("unsupported_schema", "This sharing schema version is not supported.");
        }
    }

    /// <summary>
    /// Expects the normalized form: exactly eight characters, each in CrockfordAlphabet, so
    /// lowercase or hyphenated codes fail here.
    /// </summary>
    private static void ValidateCode(string code)
    {
        if (code is null ||
            code.Length != 8 ||
            code.Any(static character => !CrockfordAlphabet.Contains(character)))
        {
            throw InvalidCode();
        }
    }

    private static SharingContractException InvalidCode() =>
        new("invalid_code", "Enter an eight-character sharing code, optionally formatted XXXX-XXXX.");

    /// <summary>
    /// Both offsets must be zero and expiresAt must be strictly later; equal times fail.
    /// </summary>
    private static void ValidateDates(DateTimeOffset createdAt, DateTimeOffset expiresAt)
    {
        if (createdAt.Offset != TimeSpan.Zero ||
            expiresAt.Offset != TimeSpan.Zero ||
            expiresAt <= createdAt)
        {
            throw Invalid("timestamps", "must be UTC with expiry later than creation");
        }
    }

    private static void EnsureByteLimit(int length)
    {
        if (length > MaxUploadBytes)
        {
            throw new SharingContractException("too_large", $"The complete sharing message exceeds {MaxUploadBytes} UTF-8 bytes.");
        }
    }

    /// <summary>
    /// Decodes UTF-16 one scalar at a time, fails on an unpaired surrogate, and counts scalars
    /// against maxScalars. C0 controls other than tab, LF and CR are always rejected, as is the
    /// range 0x7F to 0x9F. singleLine also rejects LF, CR, U+2028 and U+2029 but still allows tab.
    /// nonblank requires at least one character that is neither whitespace nor U+FEFF, and null is
    /// accepted only when nullable is set.
    /// </summary>
    private static void ValidateText(
        string? text,
        int maxScalars,
        string field,
        bool nullable = false,
        bool nonblank = false,
        bool singleLine = false)
    {
        if (text is null)
        {
            if (nullable)
            {
                return;
            }

            throw Invalid(field, "must be a string");
        }

        ReadOnlySpan<char> remaining = text.AsSpan();
        int scalarCount = 0;
        bool hasSignificantCharacter = false;
        while (!remaining.IsEmpty)
        {
            if (Rune.DecodeFromUtf16(remaining, out Rune rune, out int consumed) != OperationStatus.Done)
            {
                throw Invalid(field, "contains an invalid Unicode scalar value");
            }

            // consumed is 2 for a surrogate pair, so a character outside the BMP counts as one
            // scalar.
            remaining = remaining[consumed..];
            ++scalarCount;
            if (scalarCount > maxScalars)
            {
                throw Invalid(field, $"must contain at most {maxScalars} Unicode characters");
            }

            int value = rune.Value;
            if ((value < 0x20 && value is not ('\t' or '\n' or '\r')) || value is >= 0x7f and <= 0x9f)
            {
                throw Invalid(field, "contains a disallowed control character");
            }

            if (singleLine && value is '\n' or '\r' or 0x2028 or 0x2029)
            {
                throw Invalid(field, "must be a single line");
            }

            hasSignificantCharacter |= !Rune.IsWhiteSpace(rune) && value != 0xfeff;
        }

        if (nonblank && !hasSignificantCharacter)
        {
            throw Invalid(field, "must not be blank");
        }
    }

    /// <summary>
    /// Builds messages such as "preset.name must not be blank." under the code invalid_contract.
    /// </summary>
    private static SharingContractException Invalid(string field, string requirement) =>
        new("invalid_contract", field + " " + requirement + '.');

    /// <summary>
    /// Accepts integers written with a fraction or exponent when the value is whole and fits in
    /// int. For example 5.0 and 1e2 read as 5 and 100, while 5.5, 3e10 and quoted numbers throw
    /// JsonException.
    /// </summary>
    private sealed class StrictIntegerConverter : JsonConverter<int>
    {
        public override int Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Number)
            {
                if (reader.TryGetInt32(out int integer))
                {
                    return integer;
                }

                if (reader.TryGetDouble(out double real) &&
                    double.IsFinite(real) &&
                    real == Math.Truncate(real) &&
                    real is >= int.MinValue and <= int.MaxValue)
                {
                    return (int)real;
                }
            }

            throw new JsonException("An integral JSON number is required.");
        }

        public override void Write(Utf8JsonWriter writer, int value, JsonSerializerOptions options) =>
            writer.WriteNumberValue(value);
    }

    /// <summary>
    /// Read requires a string that matches UtcTimestampPattern and also parses to a real date with
    /// zero offset, so a day past the month's end fails even though the pattern allows it.
    /// </summary>
    private sealed class UtcTimestampConverter : JsonConverter<DateTimeOffset>
    {
        public override DateTimeOffset Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType != JsonTokenType.String)
            {
                throw new JsonException("A UTC ISO timestamp string is required.");
            }

            string? text = reader.GetString();
            if (text is null ||
                !UtcTimestampPattern.IsMatch(text) ||
                !DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTimeOffset value) ||
                value.Offset != TimeSpan.Zero)
            {
                throw new JsonException("A valid UTC ISO timestamp ending in Z is required.");
            }

            return value;
        }

        /// <summary>
        /// Always writes seven fractional digits and Z, a form UtcTimestampPattern accepts.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value.ToUniversalTime().ToString(
                "yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture));
    }
}
