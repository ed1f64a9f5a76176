using System.Text;
using Microsoft.ML.OnnxRuntimeGenAI;
using PeltaVel.AI.Interfaces;

namespace PeltaVel.AI.Services;

/// <summary>
/// The local Phi-4-mini model, run through ONNX Runtime GenAI from the folder that
/// PathManager.GetPhiModelFolder() names. Program.cs creates the one instance; the model itself
/// is loaded on the first completion and kept for the life of the process.
/// </summary>
public sealed class PhiSingleton : ILocalLlmService, IDisposable
{
    private readonly string _modelFolder;
    private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
    private Model? _model;
    private Tokenizer? _tokenizer;

    public PhiSingleton(string modelFolder)
    {
        _modelFolder = modelFolder;
    }

    public string ModelName => "Phi-4-mini-instruct-onnx";

    /// <summary>
    /// True only where the model folder holds a model, that is its genai_config.json.
    /// </summary>
    public bool IsConfigured => File.Exists(Path.Combine(_modelFolder, "genai_config.json"));

    public Task<string> CompleteAsync(string prompt, int maxOutputTokens = 256, CancellationToken cancellationToken = default)
    {
        return GenerateAsync(prompt, maxOutputTokens, cancellationToken);
    }

    public Task<string> CompleteJsonAsync(string prompt, int maxOutputTokens = 512, CancellationToken cancellationToken = default)
    {
        return GenerateAsync(prompt + "\nAnswer with JSON only.", maxOutputTokens, cancellationToken);
    }

    private async Task<string> GenerateAsync(string prompt, int maxOutputTokens, CancellationToken cancellationToken)
    {
        if (!IsConfigured)
            throw new InvalidOperationException($"No Phi model was found in {_modelFolder}.");

        // One generation at a time: the model and tokenizer are shared.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            return await Task.Run(() =>
            {
                _model ??= new Model(_modelFolder);
                _tokenizer ??= new Tokenizer(_model);

                using var sequences = _tokenizer.Encode($"<|user|>\n{prompt}<|end|>\n<|assistant|>\n");
                using var generatorParams = new GeneratorParams(_model);
                generatorParams.SetSearchOption("max_length", sequences[0].Length + maxOutputTokens);

                using var generator = new Generator(_model, generatorParams);
                generator.AppendTokenSequences(sequences);
                using var stream = _tokenizer.CreateStream();

                var output = new StringBuilder();
                while (!generator.IsDone())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    generator.GenerateNextToken();
                    var next = generator.GetSequence(0);
                    output.Append(stream.Decode(next[^1]));
                }

                return output.ToString().Trim();
            }, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Dispose()
    {
        _tokenizer?.Dispose();
        _model?.Dispose();
        _gate.Dispose();
    }
}
