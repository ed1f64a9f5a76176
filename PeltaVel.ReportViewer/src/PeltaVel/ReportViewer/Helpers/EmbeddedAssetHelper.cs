/*
 * Loads static assets compiled into this assembly under wwwroot through a manifest-based embedded
 * file provider. Every public lookup goes through ResolveFileInfo, which normalizes the path,
 * tries it as given, and for css/ or js/ paths retries under lib/. Exists, GetFileInfo and
 * GetResolvedPath return whatever that resolution yields. ReadAllText and OpenRead instead throw a
 * FileNotFoundException listing the attempted paths and all manifest resource names when neither
 * path matched.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using Microsoft.Extensions.FileProviders;

namespace PeltaVel.ReportViewer.Helpers
{
    /// <summary>
    /// Single source of truth for loading embedded wwwroot assets from the ReportViewer assembly.
    ///
    /// Strategy:
    /// 1) Exact requested path
    /// 2) If the requested path starts with css/ or js/, fall back to the same path under lib/
    ///    inside the embedded resources of this assembly.
    /// </summary>
    public static class EmbeddedAssetHelper
    {
        private static readonly Assembly _assembly = typeof(EmbeddedAssetHelper).Assembly;

        /// <summary>
        /// Built once per type; ManifestEmbeddedFileProvider requires the assembly to carry an
        /// embedded file manifest, and the paths given to it are relative to wwwroot.
        /// </summary>
        private static readonly ManifestEmbeddedFileProvider _provider =
            new ManifestEmbeddedFileProvider(_assembly, "wwwroot");

        public static bool Exists(string relativePath)
        {
            var (file, _, _) = ResolveFileInfo(relativePath);
            return file.Exists;
        }

        public static string ReadAllText(string relativePath)
        {
            var (file, _, attempts) = ResolveFileInfo(relativePath);

            // The message lists both attempted paths and every embedded resource name, so a
            // wrongly embedded asset can be diagnosed from the exception alone.
            if (!file.Exists)
            {
                var names = string.Join(Environment.NewLine, _assembly.GetManifestResourceNames());
                throw new FileNotFoundException(
                    $"Embedded asset not found.{Environment.NewLine}" +
                    $"Requested path: {relativePath}{Environment.NewLine}" +
                    $"Attempted paths: {string.Join(" | ", attempts)}{Environment.NewLine}" +
                    $"Assembly: {_assembly.FullName}{Environment.NewLine}" +
                    $"Available embedded resource names:{Environment.NewLine}{names}");
            }

            // Content is decoded as UTF-8, and the stream and reader are disposed before the text
            // is returned.
            using (var stream = file.CreateReadStream())
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        public static Stream OpenRead(string relativePath)
        {
            var (file, _, attempts) = ResolveFileInfo(relativePath);

            if (!file.Exists)
            {
                var names = string.Join(Environment.NewLine, _assembly.GetManifestResourceNames());
                throw new FileNotFoundException(
                    $"Embedded asset not found.{Environment.NewLine}" +
                    $"Requested path: {relativePath}{Environment.NewLine}" +
                    $"Attempted paths: {string.Join(" | ", attempts)}{Environment.NewLine}" +
                    $"Assembly: {_assembly.FullName}{Environment.NewLine}" +
                    $"Available embedded resource names:{Environment.NewLine}{names}");
            }

            // The caller owns the returned stream and must dispose it.
            return file.CreateReadStream();
        }

        public static IFileInfo GetFileInfo(string relativePath)
        {
            var (file, _, _) = ResolveFileInfo(relativePath);
            // When neither path exists, this is the provider's not-found entry for the normalized
            // path, with Exists false, rather than an exception.
            return file;
        }

        public static string GetResolvedPath(string relativePath)
        {
            var (_, resolved, _) = ResolveFileInfo(relativePath);
            // Returns the path that matched, or the normalized request when nothing did; for
            // example, "css/site.css" comes back as "lib/css/site.css" only if that fallback file
            // exists.
            return resolved;
        }

        public static string[] GetManifestResourceNames()
        {
            return _assembly.GetManifestResourceNames();
        }

        /// <summary>
        /// Returns the file found, the path it was found at and every path tried. For example,
        /// "\css\app.css" normalizes to "css/app.css"; if that is missing, "lib/css/app.css" is
        /// tried; if that is missing too, the first not-found result comes back with both attempts.
        /// </summary>
        private static (IFileInfo file, string resolvedPath, string[] attempts) ResolveFileInfo(string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                throw new ArgumentException("relativePath is required.", nameof(relativePath));
            }

            var normalized = NormalizePath(relativePath);
            var attempts = new System.Collections.Generic.List<string> { normalized };

            var file = _provider.GetFileInfo(normalized);
            if (file.Exists)
            {
                return (file, normalized, attempts.ToArray());
            }

            var fallback = GetFallbackPath(normalized);
            // Paths outside css/ and js/ get themselves back as their fallback, so this check
            // avoids a second identical lookup.
            if (!string.Equals(fallback, normalized, StringComparison.OrdinalIgnoreCase))
            {
                attempts.Add(fallback);
                var fallbackFile = _provider.GetFileInfo(fallback);
                if (fallbackFile.Exists)
                {
                    return (fallbackFile, fallback, attempts.ToArray());
                }
            }

            return (file, normalized, attempts.ToArray());
        }

        private static string NormalizePath(string relativePath)
        {
            // Backslashes become slashes, surrounding whitespace is trimmed and leading slashes
            // are removed, because provider paths are relative to wwwroot.
            return (relativePath ?? string.Empty)
                .Replace('\\', '/')
                .Trim()
                .TrimStart('/');
        }

        /// <summary>
        /// The prefix match ignores case, so "CSS/x.css" maps to "lib/CSS/x.css"; any other path,
        /// including one already under lib/, is returned unchanged.
        /// </summary>
        private static string GetFallbackPath(string normalizedPath)
        {
            // CSS/JS requests may fall back to the embedded lib/... folder.
            // This is still embedded-resource based, not disk-based.
            if (normalizedPath.StartsWith("css/", StringComparison.OrdinalIgnoreCase))
            {
                return "lib/" + normalizedPath;
            }

            if (normalizedPath.StartsWith("js/", StringComparison.OrdinalIgnoreCase))
            {
                return "lib/" + normalizedPath;
            }

            return normalizedPath;
        }
    }
}
