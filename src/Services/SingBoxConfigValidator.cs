/*
 * Checks a JSON proxy configuration against one of two rule sets and collects human-readable
 * problems in a ConfigValidationResult instead of throwing. If any outbound has type
 * "shadowsocks", the Shadowsocks outbound and route checks run and the VLESS checks are skipped.
 * Otherwise the config must have a VLESS outbound and a route section built from remote rule sets
 * with route.final set to "direct". All property reads go through GetString, so values of the
 * wrong JSON kind count as missing. Malformed JSON still throws from JsonDocument.Parse.
 */
using System.Text.Json;

namespace JalnoRia.Windows.Services;

public sealed class SingBoxConfigValidator
{
    public ConfigValidationResult Validate(string json)
    {
        var result = new ConfigValidationResult();
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;

        // The Shadowsocks branch decides the mode: one such outbound is enough to skip the VLESS
        // and remote rule_set requirements entirely.
        if (ValidateShadowsocks(root, result))
        {
            ValidateShadowsocksRoutes(root, result);
            return result;
        }

        ValidateVless(root, result);
        ValidateRoutes(root, result);

        return result;
    }

    /// <summary>
    /// Accepts only JSON numbers that fit in an Int32 within 1..65535, so "443" as a string, 0 or
    /// 70000 are rejected.
    /// </summary>
    private static bool IsValidPort(JsonElement port)
    {
        return port.ValueKind == JsonValueKind.Number &&
            port.TryGetInt32(out var value) &&
            value is >= 1 and <= 65535;
    }

    private static bool ValidateShadowsocks(JsonElement root, ConfigValidationResult result)
    {
        // Returning false when outbounds is missing lets ValidateVless report the missing
        // outbounds instead.
        if (!root.TryGetProperty("outbounds", out var outbounds) || outbounds.ValueKind != JsonValueKind.Array)
            return false;

        var foundShadowsocks = false;
        var supportedMethods = new[]
        {
            "aes-128-gcm",
            "aes-256-gcm",
            "chacha20-ietf-poly1305",
            "xchacha20-ietf-poly1305",
            "2022-blake3-aes-128-gcm",
            "2022-blake3-aes-256-gcm",
            "2022-blake3-chacha20-poly1305"
        };

        foreach (var outbound in outbounds.EnumerateArray())
        {
            var type = GetString(outbound, "type");
            // Type matching ignores case, but the method list below is compared with ordinal,
            // case-sensitive matching.
            if (!string.Equals(type, "shadowsocks", StringComparison.OrdinalIgnoreCase)) continue;

            foundShadowsocks = true;
            var method = GetString(outbound, "method");
            // Each failing outbound adds its own messages, so two broken Shadowsocks outbounds
            // produce duplicate error strings.
            if (string.IsNullOrWhiteSpace(GetString(outbound, "server")) ||
                !outbound.TryGetProperty("server_port", out var port) || !IsValidPort(port))
                result.Errors.Add("Shadowsocks outbound must contain a server and a port between 1 and 65535.");

            // A missing or non-string method is null, which never matches and so is reported as
            // unsupported.
            if (!supportedMethods.Contains(method, StringComparer.Ordinal))
                result.Errors.Add("Shadowsocks outbound must use a supported authenticated encryption method.");

            if (string.IsNullOrWhiteSpace(GetString(outbound, "password")))
                result.Errors.Add("Shadowsocks outbound must contain a password.");

            if (string.IsNullOrWhiteSpace(GetString(outbound, "tag")))
                result.Errors.Add("Shadowsocks outbound must contain a tag.");
        }

        return foundShadowsocks;
    }

    private static void ValidateShadowsocksRoutes(JsonElement root, ConfigValidationResult result)
    {
        if (!root.TryGetProperty("route", out var route) || route.ValueKind != JsonValueKind.Object)
        {
            result.Errors.Add("Config must contain route settings.");
            return;
        }

        // GetProperty cannot fail here because ValidateShadowsocks returned true only after
        // confirming outbounds is an array.
        var tags = root.GetProperty("outbounds").EnumerateArray()
            .Select(o => GetString(o, "tag"))
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .ToHashSet(StringComparer.Ordinal);
        var final = GetString(route, "final");
        // route.final may name any outbound tag, not only a Shadowsocks one.
        if (string.IsNullOrWhiteSpace(final) || !tags.Contains(final!))
            result.Errors.Add("route.final must reference an existing outbound tag.");

        // Rules are optional in this mode; rules without a string outbound, or non-object rules,
        // are ignored rather than reported.
        if (route.TryGetProperty("rules", out var rules))
        {
            if (rules.ValueKind != JsonValueKind.Array)
            {
                result.Errors.Add("route.rules must be an array.");
            }
            else
            {
                foreach (var rule in rules.EnumerateArray())
                {
                    var outbound = GetString(rule, "outbound");
                    if (!string.IsNullOrWhiteSpace(outbound) && !tags.Contains(outbound!))
                        result.Errors.Add("A route rule references an unknown outbound tag.");
                }
            }
        }

        if (route.TryGetProperty("rule_set", out var ruleSets) && ruleSets.ValueKind != JsonValueKind.Array)
            result.Errors.Add("route.rule_set must be an array when present.");
    }

    private static void ValidateVless(JsonElement root, ConfigValidationResult result)
    {
        if (!root.TryGetProperty("outbounds", out var outbounds) || outbounds.ValueKind != JsonValueKind.Array)
        {
            result.Errors.Add("Config must contain outbounds.");
            return;
        }

        var foundVless = false;
        foreach (var outbound in outbounds.EnumerateArray())
        {
            var type = GetString(outbound, "type");
            if (!string.Equals(type, "vless", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            foundVless = true;
            // Only the presence of these keys is checked; their values and types are not
            // validated.
            if (!outbound.TryGetProperty("server", out _) ||
                !outbound.TryGetProperty("server_port", out _) ||
                !outbound.TryGetProperty("uuid", out _))
            {
                result.Errors.Add("VLESS outbound must contain server, server_port, and uuid.");
            }
        }

        if (!foundVless)
        {
            result.Errors.Add("Config must contain at least one VLESS outbound.");
        }
    }

    private static void ValidateRoutes(JsonElement root, ConfigValidationResult result)
    {
        if (!root.TryGetProperty("route", out var route) || route.ValueKind != JsonValueKind.Object)
        {
            result.Errors.Add("Config must contain route settings.");
            return;
        }

        // Each early return here and below skips the later route checks, so one missing section
        // yields one message rather than a cascade.
        if (!route.TryGetProperty("rule_set", out var ruleSets) || ruleSets.ValueKind != JsonValueKind.Array || ruleSets.GetArrayLength() == 0)
        {
            result.Errors.Add("Config must contain remote route.rule_set entries.");
            return;
        }

        var remoteRuleSetTags = new HashSet<string>(StringComparer.Ordinal);
        foreach (var ruleSet in ruleSets.EnumerateArray())
        {
            var type = GetString(ruleSet, "type");
            var tag = GetString(ruleSet, "tag");
            var url = GetString(ruleSet, "url");
            // A non-remote entry adds an error but does not stop the loop; its tag is still
            // collected if tag and url are present.
            if (!string.Equals(type, "remote", StringComparison.OrdinalIgnoreCase))
            {
                result.Errors.Add("All route.rule_set entries must be remote.");
            }

            // Entries missing tag or url are excluded from remoteRuleSetTags, so rules pointing at
            // them do not satisfy the routing requirement.
            if (string.IsNullOrWhiteSpace(tag) || string.IsNullOrWhiteSpace(url))
            {
                result.Errors.Add("Each remote rule_set must contain tag and url.");
            }
            else
            {
                remoteRuleSetTags.Add(tag);
            }
        }

        if (!route.TryGetProperty("rules", out var rules) || rules.ValueKind != JsonValueKind.Array)
        {
            result.Errors.Add("Config must contain route.rules.");
            return;
        }

        var hasRuleSetRoute = false;
        foreach (var rule in rules.EnumerateArray())
        {
            // Rules without a rule_set reference, such as plain domain rules, are skipped rather
            // than rejected.
            if (rule.ValueKind != JsonValueKind.Object || !rule.TryGetProperty("rule_set", out var ruleSetRef)) continue;
            if (!RuleReferencesRemoteSet(ruleSetRef, remoteRuleSetTags)) continue;

            var action = GetString(rule, "action");
            var outbound = GetString(rule, "outbound");
            // Only an action of "route" with a non-blank outbound qualifies; the outbound is not
            // checked against existing outbound tags in this mode.
            if (!string.Equals(action, "route", StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(outbound))
            {
                continue;
            }

            hasRuleSetRoute = true;
        }

        if (!hasRuleSetRoute)
        {
            result.Errors.Add("At least one route rule must route a remote rule_set to an outbound.");
        }

        // GetString returns null for a missing final, which fails this comparison.
        if (!string.Equals(GetString(route, "final"), "direct", StringComparison.OrdinalIgnoreCase))
        {
            result.Errors.Add("route.final must be direct.");
        }
    }

    private static bool RuleReferencesRemoteSet(
        JsonElement ruleSetRef,
        HashSet<string> remoteRuleSetTags)
    {
        // rule_set may be a single tag or an array of tags; ["a","b"] matches if either is a
        // collected remote tag.
        if (ruleSetRef.ValueKind == JsonValueKind.String)
        {
            return remoteRuleSetTags.Contains(ruleSetRef.GetString() ?? string.Empty);
        }

        return ruleSetRef.ValueKind == JsonValueKind.Array &&
               ruleSetRef.EnumerateArray().Any(item =>
                   item.ValueKind == JsonValueKind.String &&
                   remoteRuleSetTags.Contains(item.GetString() ?? string.Empty));
    }

    private static string? GetString(JsonElement element, string propertyName)
    {
        // Collapses missing properties, non-object elements and non-string values into null so
        // callers need one blank check.
        if (element.ValueKind != JsonValueKind.Object ||
            !element.TryGetProperty(propertyName, out var property) ||
            property.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return property.GetString();
    }
}

public sealed class ConfigValidationResult
{
    /// <summary>
    /// Validity is derived from the error list, so the result counts as valid until an error is
    /// added.
    /// </summary>
    public bool IsValid => Errors.Count == 0;
    public List<string> Errors { get; } = [];
}
