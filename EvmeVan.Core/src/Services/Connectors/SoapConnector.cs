using EvmeVan.Core.DTOs.Import;
using EvmeVan.Core.Services;

using System.Xml.Linq;
using System.Runtime.CompilerServices;

using System.Text;

namespace EvmeVan.Core.Services.Connectors;

/// <summary>
/// Fetches one entity's table over SOAP and returns rows already renamed by the mapping rules;
/// fields no rule covers keep their raw names.
/// </summary>
public sealed class SoapConnector
    : ISoapConnector
{
    private readonly HttpClient _http;

    public SoapConnector(
        HttpClient http)
    {
        _http = http
            ?? throw new ArgumentNullException(
                   nameof(http));
    }

    public async Task<
        IEnumerable<
        Dictionary<string, string>>>
    FetchEntityAsync(
        string connectorId,
        string sourceEntity,
        EntityMappingConfig mapping,
        SoapConnectorConfig config,
        string sessionKey,
        DateTimeOffset? fromDate,
        CancellationToken ct = default)
    {
        // The entity alias must match a TableEndpoints key exactly as the dictionary compares
        // keys; the error lists the configured keys to make a mismatch easy to see.
        if (!config.TableEndpoints
                   .TryGetValue(
                       sourceEntity,
                       out var endpointUrl))
        {
            throw new InvalidOperationException(
                $"SOAP connector '{connectorId}': " +
                $"no table endpoint configured for entity " +
                $"'{sourceEntity}'. " +
                $"Available: " +
                $"{string.Join(", ", config.TableEndpoints.Keys)}");
        }

        string body = BuildTableRequestBody(
                          sourceEntity,
                          sessionKey,
                          fromDate);

        using var request = new HttpRequestMessage(
                              HttpMethod.Post,
                              endpointUrl)
        {
            Content = new StringContent(
                                body,
                                Encoding.UTF8,
                                "text/xml")
        };
        // The SOAPAction header carries the same operation name as the body element, with quotes
        // around it, e.g. "person" gives "GetPerson".
        request.Headers.Add(
            "SOAPAction",
            $"\"Get{Capitalise(sourceEntity)}\"");

        using var response =
            await _http.SendAsync(request, ct);

        // The body is parsed before the status code is checked, so a
        // SOAP Fault carried in a 4xx/5xx reply is still detected.
        string responseBody =
            await response.Content
                          .ReadAsStringAsync(ct);

        XDocument doc;
        try
        {
            doc = XDocument.Parse(responseBody);
        }
        catch (Exception parseEx)
        {
            // Response is not valid XML — a failed status code is
            // reported first, otherwise the parse error.
            response.EnsureSuccessStatusCode();
            throw new InvalidOperationException(
                $"SOAP response from '{endpointUrl}' could not be " +
                $"parsed as XML.", parseEx);
        }

        // The fault check runs before the status check so that a session-expiry fault sent with a
        // 500 status raises SoapSessionExpiredException and not a plain HTTP error.
        CheckForSoapFault(doc);                    // may throw SoapSessionExpiredException
        response.EnsureSuccessStatusCode();        // surface non-2xx after fault check

        var rawRows = ExtractRows(doc);
        // The returned sequence is lazy, so the mapping runs only when the caller enumerates it,
        // after the response has been disposed; the raw rows are already in memory by then.
        return ApplyMappings(rawRows, mapping);
    }

    private static string BuildTableRequestBody(
        string sourceEntity,
        string sessionKey,
        DateTimeOffset? fromDate)
    {
        string soapAction = $"Get{Capitalise(sourceEntity)}";
        // Only the date part is sent, as yyyy-MM-dd in the offset's own time, so
        // 2024-03-05T23:30+02:00 becomes 2024-03-05 and the time of day is dropped.
        string fromDateElement = fromDate.HasValue
            ? $"<tns:fromDate>{fromDate.Value:yyyy-MM-dd}" +
              $"</tns:fromDate>"
            : string.Empty;

        // The session key is escaped because it is placed inside the XML text; the entity alias is
        // inserted into element names unescaped, so aliases must be valid XML name characters.
        return $"""
            <?xml version="1.0" encoding="utf-8"?>
            <soap:Envelope xmlns:soap="http://schemas.xmlsoap.org/soap/envelope/"
                           xmlns:tns="http://europa.example.com/">
              <soap:Body>
                <tns:{soapAction}>
                  <tns:sessionKey>{XmlEscape(sessionKey)}</tns:sessionKey>
                  {fromDateElement}
                </tns:{soapAction}>
              </soap:Body>
            </soap:Envelope>
            """;
    }

    private static readonly XNamespace SoapEnvNs =
        "http://schemas.xmlsoap.org/soap/envelope/";

    /// <summary>
    /// Inspects the parsed SOAP envelope for a Fault element in the Body.
    /// Throws <see cref="SoapSessionExpiredException"/> if the fault
    /// string indicates an expired or invalid session key.
    /// Throws <see cref="HttpRequestException"/> for all other faults.
    /// </summary>
    private static void CheckForSoapFault(XDocument doc)
    {
        var body = doc.Root
            ?.Element(SoapEnvNs + "Body");

        // An envelope with no Body in the SOAP 1.1 namespace is treated as fault-free.
        if (body is null) return;

        // Faults are matched by local name only, ignoring namespace and case, and anywhere under
        // Body rather than only as a direct child.
        var fault = body.Descendants()
                        .FirstOrDefault(e =>
                            e.Name.LocalName
                             .Equals("Fault",
                                     StringComparison.OrdinalIgnoreCase));

        if (fault is null) return;

        var faultString = fault.Descendants()
                               .FirstOrDefault(e =>
                                   e.Name.LocalName
                                    .Equals("faultstring",
                                            StringComparison.OrdinalIgnoreCase))
                               ?.Value ?? "Unknown SOAP fault";

        // Detect session-expiry faults:
        // e.g. <faultstring>SessionExpired: key 'abc123' is no longer valid</faultstring>
        //  or  <faultstring>The session key is invalid or has expired</faultstring>
        bool isSessionError =
            faultString.Contains("SessionExpired",
                StringComparison.OrdinalIgnoreCase) ||
            faultString.Contains("session key is invalid",
                StringComparison.OrdinalIgnoreCase);

        if (isSessionError)
            throw new SoapSessionExpiredException(faultString);

        throw new HttpRequestException(
            $"SOAP fault received: {faultString}");
    }

    /// <summary>
    /// Navigates the SOAP envelope to locate a homogeneous run of sibling
    /// elements and converts each into a raw row dictionary.
    /// </summary>
    private static List<Dictionary<string, string>> ExtractRows(
        XDocument doc)
    {
        var body = doc.Root
            ?.Element(SoapEnvNs + "Body");

        if (body is null)
            return [];

        var rowContainer = FindRowContainer(body);

        if (rowContainer is null)
            return [];

        var rows = new List<Dictionary<string, string>>();

        // Each direct child of the container is one row; a row with no leaf values is dropped.
        foreach (var row in rowContainer.Elements())
        {
            var dict = new Dictionary<string, string>(
                StringComparer.OrdinalIgnoreCase);

            // Nested values are flattened into the row by local name, so a later leaf with the
            // same name overwrites an earlier one.
            ExtractLeafElements(row, dict);

            if (dict.Count > 0)
                rows.Add(dict);
        }

        return rows;
    }

    /// <summary>
    /// Breadth-first search for the element that directly contains a
    /// homogeneous run of sibling row elements.  Priority tiers:
    ///
    ///   Tier 1 — first element with at least two children that ALL share
    ///             the same name (classic table pattern: items in container)
    ///   Tier 2 — first element that has a child with sub-elements
    ///   Tier 3 — element with the most direct children
    /// </summary>
    private static XElement? FindRowContainer(XElement root)
    {
        // The search starts at Body's children, so Body itself is never chosen as the container.
        var queue = new Queue<XElement>();

        foreach (var child in root.Elements())
            queue.Enqueue(child);

        XElement? fallback     = null;
        XElement? largestBranch = null;   // tracks the branch with most direct children
        int       maxChildCount = 0;

        while (queue.Count > 0)
        {
            var element  = queue.Dequeue();
            // Leaf elements have no children and can never be a container.
            var children = element.Elements().ToList();

            if (children.Count == 0)
                continue;

            // ------------------------------------------------------------------
            // Tier 1: all children share the same element name AND at least two.
            // A single child is not a table — it is more likely a wrapper element.
            // ------------------------------------------------------------------
            if (children.Count >= 2)
            {
                string firstName = children[0].Name.LocalName;
                // Names are compared by local name and are case-sensitive here, so <Row> and <row>
                // siblings do not count as a table.
                if (children.All(c => c.Name.LocalName == firstName))
                    return element;
            }

            // ------------------------------------------------------------------
            // Track fallback candidates:
            //   - fallback: first element whose children are themselves
            //     elements (has sub-structure)
            //   - largestBranch: element with the greatest number of direct children,
            //     used when no other candidate was found
            // ------------------------------------------------------------------
            if (children.Any(c => c.HasElements)
                && fallback is null)
                fallback = element;

            // A strict greater-than keeps the first element when child counts tie.
            if (children.Count > maxChildCount)
            {
                largestBranch = element;
                maxChildCount = children.Count;
            }

            foreach (var child in children)
                queue.Enqueue(child);
        }

        // Returns null when no element under Body has children, and the caller then returns no
        // rows.
        return fallback ?? largestBranch;
    }

    /// <summary>
    /// Recursively copies the value of every leaf element (one with no
    /// child elements) beneath <paramref name="element"/> into the row,
    /// keyed by the element's local name.
    /// </summary>
    private static void ExtractLeafElements(
        XElement element,
        Dictionary<string, string> row)
    {
        foreach (var child in element.Elements())
        {
            if (!child.HasElements)
            {
                // An element with no children yields its text, which is empty for an empty
                // element, so empty fields still appear as keys.
                row[child.Name.LocalName] = child.Value;
            }
            else
            {
                ExtractLeafElements(child, row);
            }
        }
    }
    /// <summary>
    /// Applies <see cref="FieldMappingRule"/> rules to rename the raw
    /// columns of each row to their target names.
    /// Unmapped raw columns pass through under their original name.
    /// </summary>
    private static IEnumerable<
        Dictionary<string, string>>
    ApplyMappings(
        List<Dictionary<string, string>> rawRows,
        EntityMappingConfig mapping)
    {
        // A null rule list means nothing is renamed and every raw column passes through unchanged.
        var rules =
            mapping.FieldMappings
            ?? new List<FieldMappingRule>();

        foreach (var raw in rawRows)
        {
            var normalised = new Dictionary<string, string>(
                StringComparer.OrdinalIgnoreCase);

            // Apply explicit mapping rules
            foreach (var rule in rules)
            {
                if (raw.TryGetValue(
                        rule.SourceField, out var val))
                {
                    // Rules run in list order, so when two rules share a target field the later
                    // one wins.
                    normalised[rule.TargetField] = val;
                }
            }

            // Pass through any columns not covered by rules verbatim
            foreach (var (key, val) in raw)
            {
                // A raw column is not copied when a rule target of the same name, in any case,
                // already holds a value, so mapped values win; a renamed source column is also
                // kept under its original name.
                if (!normalised.ContainsKey(key))
                    normalised[key] = val;
            }

            yield return normalised;
        }
    }

    private static string Capitalise(string s) =>
        string.IsNullOrEmpty(s) ? s
            : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>
    /// Ampersand is replaced first so the entities added by the later replacements are not escaped
    /// a second time.
    /// </summary>
    private static string XmlEscape(string value) =>
        value.Replace("&", "&amp;")
              .Replace("<", "&lt;")
              .Replace(">", "&gt;")
              .Replace("\"", "&quot;")
              .Replace("'", "&apos;");
}
