using System.Text.Json;
using System.Text.RegularExpressions;
using PeltaVel.AI.Interfaces;

namespace PeltaVel.AI.Services;

/// <summary>
/// Asks the local model for friendly aliases of field names. A name that the answer leaves out,
/// or every name when the model is missing or its answer is not JSON, gets the name split into
/// words ("InvoiceDate" gives "Invoice Date").
/// </summary>
public class FieldAliasService : IFieldAliasService
{
    private readonly ILocalLlmService _llmService;

    public FieldAliasService(ILocalLlmService llmService)
    {
        _llmService = llmService ?? throw new ArgumentNullException(nameof(llmService));
    }

    public async Task<Dictionary<string, string>> GenerateAliasesAsync(IEnumerable<string> fieldNames, CancellationToken cancellationToken = default)
    {
        var names = fieldNames.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var answer = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        if (_llmService.IsConfigured && names.Count > 0)
        {
            try
            {
                string response = await _llmService.CompleteJsonAsync(
                    "Give a short friendly report column title for each of these database field names. " +
                    "Return one JSON object that maps each field name to its title.\n" +
                    string.Join("\n", names),
                    512,
                    cancellationToken);

                int start = response.IndexOf('{');
                int end = response.LastIndexOf('}');
                if (start >= 0 && end > start)
                {
                    using var document = JsonDocument.Parse(response.Substring(start, end - start + 1));
                    foreach (var property in document.RootElement.EnumerateObject())
                    {
                        if (property.Value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(property.Value.GetString()))
                            answer[property.Name] = property.Value.GetString()!.Trim();
                    }
                }
            }
            catch (JsonException)
            {
                // Not JSON: every name falls back to its words.
            }
        }

        return names.ToDictionary(
            n => n,
            n => answer.TryGetValue(n, out var alias) ? alias : SplitIntoWords(n),
            StringComparer.OrdinalIgnoreCase);
    }

    private static string SplitIntoWords(string name)
    {
        var spaced = Regex.Replace(name.Replace('_', ' ').Replace('-', ' '), "(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", " ");
        return Regex.Replace(spaced, @"\s+", " ").Trim();
    }
}
