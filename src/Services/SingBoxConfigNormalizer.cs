/*
 * Rewrites older-style fields in a JSON proxy configuration into the newer shape and returns
 * either the rewritten text or the input string untouched. Normalize runs three independent passes
 * over one mutable JsonObject tree: DNS servers given as an "address" string become typed entries,
 * route.default_domain_resolver is filled in when missing, and rule sets with "download_detour"
 * get an "http_client" object instead. Each pass reports whether it changed anything, and only
 * then is the tree serialized again.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace JalnoRia.Windows.Services;

public sealed class SingBoxConfigNormalizer
{
    /// <summary>
    /// Indented output only matters when the tree is rewritten; unchanged configs keep their
    /// original formatting.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    public string Normalize(string json, Action<string> log)
    {
        // A non-object root such as an array or a bare string is rejected rather than passed
        // through.
        var root = JsonNode.Parse(json)?.AsObject() ?? throw new JsonException("Config root must be a JSON object.");
        var changed = false;
        // DNS migration must run before the resolver step, because FindLocalDnsTag only recognizes
        // servers with "type": "local", which this pass creates from "address": "local".
        changed |= NormalizeDnsServers(root, log);
        changed |= EnsureDefaultDomainResolver(root, log);
        changed |= NormalizeRuleSetClients(root);
        // Returning the caller's string when nothing changed avoids reformatting configs that are
        // already in the new shape.
        return changed ? root.ToJsonString(JsonOptions) : json;
    }

    private static bool NormalizeRuleSetClients(JsonObject root)
    {
        if (root["route"]?["rule_set"] is not JsonArray ruleSets) return false;

        var changed = false;
        foreach (var entry in ruleSets)
        {
            if (entry is not JsonObject ruleSet) continue;
            // Entries without download_detour are left alone, so a second run over the output
            // changes nothing.
            if (!ruleSet.ContainsKey("download_detour")) continue;

            var detour = ruleSet["download_detour"]?.GetValue<string>();
            if (!ruleSet.ContainsKey("http_client"))
            {
                var client = new JsonObject();
                // "direct" and empty detours yield an empty http_client, e.g.
                // {"download_detour":"direct"} becomes {"http_client":{}}, while "proxy" becomes
                // {"http_client":{"detour":"proxy"}}.
                if (!string.IsNullOrEmpty(detour) && detour != "direct")
                {
                    client["detour"] = detour;
                }
                ruleSet["http_client"] = client;
            }
            // An existing http_client is kept as is; the old key is still dropped and the entry
            // counts as changed.
            ruleSet.Remove("download_detour");
            changed = true;
        }

        return changed;
    }

    private static bool NormalizeDnsServers(JsonObject root, Action<string> log)
    {
        if (root["dns"] is not JsonObject dns || dns["servers"] is not JsonArray servers) return false;

        var changed = false;
        foreach (var entry in servers)
        {
            if (entry is not JsonObject server) continue;
            // A server that already has a type is treated as migrated, which keeps this pass
            // idempotent.
            if (server.ContainsKey("type")) continue;
            var address = server["address"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(address)) continue;

            if (string.Equals(address, "local", StringComparison.OrdinalIgnoreCase))
            {
                server.Remove("address");
                server["type"] = "local";
                RemoveDirectDetour(server);
                changed = true;
                continue;
            }

            // Anything that does not parse as an absolute URI, or whose scheme
            // NormalizeDnsUriServer does not know, stays in its old form.
            if (!Uri.TryCreate(address, UriKind.Absolute, out var dnsUri)) continue;
            changed |= NormalizeDnsUriServer(server, dnsUri);
        }

        if (changed)
        {
            log("Config DNS servers were migrated to the sing-box 1.14 format.");
        }

        return changed;
    }

    private static bool NormalizeDnsUriServer(JsonObject server, Uri uri)
    {
        string? type = uri.Scheme.ToLowerInvariant() switch
        {
            "https" => "https",
            "h3" => "h3",
            "tls" => "tls",
            "tcp" => "tcp",
            "udp" => "udp",
            "quic" => "quic",
            _ => null
        };
        // Returning false here leaves the server untouched, so its "address" survives.
        if (type is null) return false;

        server.Remove("address");
        server["type"] = type;
        server["server"] = uri.Host;
        RemoveDirectDetour(server);
        if (!uri.IsDefaultPort)
        {
            server["server_port"] = uri.Port;
        }
        if (type is "https" or "h3" && !string.IsNullOrWhiteSpace(uri.AbsolutePath) && uri.AbsolutePath != "/")
        {
            server["path"] = uri.AbsolutePath;
        }

        return true;
    }

    private static bool EnsureDefaultDomainResolver(JsonObject root, Action<string> log)
    {
        // An explicit resolver is never overwritten, and configs without a route object are
        // skipped.
        if (root["route"] is not JsonObject route || route.ContainsKey("default_domain_resolver")) return false;

        // If the first local server has no tag, the null result falls through to the first tagged
        // server of any type.
        var tag = FindLocalDnsTag(root) ?? FindFirstDnsTag(root);
        if (string.IsNullOrWhiteSpace(tag)) return false;

        route["default_domain_resolver"] = tag;
        log($"Default domain resolver was set to DNS server '{tag}'.");
        return true;
    }

    private static string? FindLocalDnsTag(JsonObject root)
    {
        if (root["dns"] is not JsonObject dns || dns["servers"] is not JsonArray servers) return null;

        foreach (var entry in servers)
        {
            if (entry is not JsonObject server) continue;
            var type = server["type"]?.GetValue<string>();
            if (!string.Equals(type, "local", StringComparison.OrdinalIgnoreCase)) continue;

            return server["tag"]?.GetValue<string>();
        }

        return null;
    }

    private static string? FindFirstDnsTag(JsonObject root)
    {
        if (root["dns"] is not JsonObject dns || dns["servers"] is not JsonArray servers) return null;

        foreach (var entry in servers)
        {
            if (entry is not JsonObject server) continue;
            var tag = server["tag"]?.GetValue<string>();
            if (!string.IsNullOrWhiteSpace(tag)) return tag;
        }

        return null;
    }

    /// <summary>
    /// Only a "direct" detour is dropped, case-insensitively; any other detour value is preserved.
    /// </summary>
    private static void RemoveDirectDetour(JsonObject server)
    {
        if (string.Equals(server["detour"]?.GetValue<string>(), "direct", StringComparison.OrdinalIgnoreCase))
        {
            server.Remove("detour");
        }
    }
}
