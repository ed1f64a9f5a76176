/*
 * Opens a read stream to a file embedded under wwwroot in this assembly, with no fallback paths.
 * The file provider is created lazily on first use and then reused.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Extensions.FileProviders;

namespace PeltaVel.ReportViewer.Helpers
{
    /// <summary>
    /// Central embedded wwwroot loader.
    /// All callers must go through this instead of physical file-system paths.
    /// </summary>
    public static class EmbeddedWwwroot
    {
        private static readonly Assembly ThisAssembly = typeof(EmbeddedWwwroot).Assembly;

        private static readonly Lazy<IFileProvider> EmbeddedProvider =
            new Lazy<IFileProvider>(() => new ManifestEmbeddedFileProvider(ThisAssembly, "wwwroot"));

        public static Stream OpenRead(string assetPath)
        {
            if (string.IsNullOrWhiteSpace(assetPath))
            {
                throw new FileNotFoundException("Embedded asset path was empty.");
            }

            // Only backslashes and leading slashes are normalized and whitespace is kept, so "
            // css/a.css" is looked up exactly as written.
            var normalized = assetPath
                .Replace("\\", "/")
                .TrimStart('/');

            var fileInfo = EmbeddedProvider.Value.GetFileInfo(normalized);

            // Blank paths and missing files both raise FileNotFoundException, and the latter lists
            // every manifest resource name; the caller disposes the returned stream.
            if (!fileInfo.Exists)
            {
                var names = string.Join(Environment.NewLine, ThisAssembly.GetManifestResourceNames());
                throw new FileNotFoundException(
                    $"Embedded asset was not found: {normalized}{Environment.NewLine}{Environment.NewLine}" +
                    $"Assembly: {ThisAssembly.FullName}{Environment.NewLine}{Environment.NewLine}" +
                    $"Available embedded resource names:{Environment.NewLine}{names}");
            }

            return fileInfo.CreateReadStream();
        }
    }
}
