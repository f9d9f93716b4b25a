/*
 * Parses a JSON proxy configuration and extracts a short summary: protocol, server host and port,
 * TLS state, transport type and rule set tags. One outbound is chosen, then its fields are read
 * through helpers that walk a property path and return null on any missing or wrongly typed step.
 * Each null becomes placeholder text in the summary. Invalid JSON throws from JsonDocument.Parse.
 */
using System.Text.Json;
using JalnoRia.Windows.Models;

namespace JalnoRia.Windows.Services;

public sealed class SingBoxConfigSummary
{
    public ConfigSummary Summarize(string json)
    {
        // The document is disposed on return, so every value is read out as a string or number
        // before then.
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        var proxyOutbound = FindProxyOutbound(root);

        // An outbound {"type":"vless","server_port":443} gives "VLESS", host "unknown", port
        // "443", TLS "disabled" and transport "default".
        var protocol = ReadString(proxyOutbound, "type")?.ToUpperInvariant() ?? "VPN";
        var host = ReadString(proxyOutbound, "server") ?? "unknown";
        var port = ReadInt(proxyOutbound, "server_port")?.ToString() ?? "unknown";
        // Only a literal true at tls.enabled counts; a missing or non-boolean value reads as
        // disabled.
        var tls = ReadBool(proxyOutbound, "tls", "enabled") == true ? "enabled" : "disabled";
        var transport = ReadString(proxyOutbound, "transport", "type") ?? "default";
        var ruleSets = ReadRuleSetTags(root);

        return new ConfigSummary(protocol, host, port, tls, transport, ruleSets);
    }

    /// <summary>
    /// The first outbound tagged "proxy" in any case wins. With no outbounds array, a default
    /// element is returned whose Undefined kind every reader treats as missing.
    /// </summary>
    private static JsonElement FindProxyOutbound(JsonElement root)
    {
        if (!root.TryGetProperty("outbounds", out var outbounds) || outbounds.ValueKind != JsonValueKind.Array)
        {
            return default;
        }

        foreach (var outbound in outbounds.EnumerateArray())
        {
            if (string.Equals(ReadString(outbound, "tag"), "proxy", StringComparison.OrdinalIgnoreCase))
            {
                return outbound;
            }
        }

        // An outbound with no type string also passes this filter, since null never equals
        // "direct".
        return outbounds.EnumerateArray().FirstOrDefault(outbound =>
            !string.Equals(ReadString(outbound, "type"), "direct", StringComparison.OrdinalIgnoreCase));
    }

    private static string[] ReadRuleSetTags(JsonElement root)
    {
        if (!root.TryGetProperty("route", out var route) ||
            route.ValueKind != JsonValueKind.Object ||
            !route.TryGetProperty("rule_set", out var ruleSets) ||
            ruleSets.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        // Rule sets without a tag, or with a blank one, are dropped; the rest keep their order.
        return ruleSets.EnumerateArray()
            .Select(ruleSet => ReadString(ruleSet, "tag"))
            .Where(tag => !string.IsNullOrWhiteSpace(tag))
            .Select(tag => tag!)
            .ToArray();
    }

    private static string? ReadString(JsonElement element, params string[] path)
    {
        if (!TryReadPath(element, path, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return value.GetString();
    }

    private static int? ReadInt(JsonElement element, params string[] path)
    {
        // Fractional numbers or values outside the int range give null, shown as "unknown".
        if (!TryReadPath(element, path, out var value) ||
            value.ValueKind != JsonValueKind.Number ||
            !value.TryGetInt32(out var number))
        {
            return null;
        }

        return number;
    }

    private static bool? ReadBool(JsonElement element, params string[] path)
    {
        if (!TryReadPath(element, path, out var value) ||
            (value.ValueKind != JsonValueKind.True && value.ValueKind != JsonValueKind.False))
        {
            return null;
        }

        return value.GetBoolean();
    }

    /// <summary>
    /// An empty path returns the element itself with true.
    /// </summary>
    private static bool TryReadPath(JsonElement element, string[] path, out JsonElement value)
    {
        value = element;
        foreach (var segment in path)
        {
            // TryGetProperty throws on a non-object, so the kind is checked first; this also
            // covers a default element.
            if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty(segment, out value))
            {
                value = default;
                return false;
            }
        }

        return true;
    }
}
