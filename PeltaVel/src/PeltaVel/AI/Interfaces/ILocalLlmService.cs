/*
 * Describes a text-completion service that exposes a model name and a configured flag. It offers
 * plain and JSON completion calls, each capped by an output-token limit that defaults to 256 and
 * 512.
 */
using System.Threading;
using System.Threading.Tasks;

namespace PeltaVel.AI.Interfaces;

public interface ILocalLlmService
{
    string ModelName { get; }
    bool IsConfigured { get; }
    Task<string> CompleteAsync(string prompt, int maxOutputTokens = 256, CancellationToken cancellationToken = default);
    Task<string> CompleteJsonAsync(string prompt, int maxOutputTokens = 512, CancellationToken cancellationToken = default);
}
