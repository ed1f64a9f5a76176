/*
 * Resolves the app's file locations. Per-user writable folders sit under a platform data root and
 * are created on demand. Read-only installation folders are found by probing upward from the
 * executable and working directories, and also through the macOS bundle layout on that platform.
 * Program Files paths are built without being created. Many getters build on others: demo data
 * lives under GetWritableFolder("DemoDatabases"), installed demo assets under the "Libs"
 * installation folder. The class also builds host and HTTP endpoint lists for a local model server
 * from OLLAMA_HOST plus localhost fallbacks.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

public class PathManager
{
    /// <summary>
    /// Every single-path getter sets this last, after any nested getters have written it, so after
    /// such a call it holds that call's own return value. The host and URL helpers leave it
    /// unchanged, and after GetOllamaProcessPathFolders it holds the last folder in the list.
    /// </summary>
    public string LastResolvedPath { get; private set; }

    public PathManager()
    {
    }

    /// <summary>
    /// Picks the per-user data root for the platform and ensures the PeltaVel folder and the
    /// subfolder exist. CreateDirectory also makes intermediate folders, so a nested name like
    /// "Ollama/Models" works. An empty or whitespace name returns the app root. With no
    /// XDG_DATA_HOME on Linux, "DemoDatabases" gives ~/.local/share/PeltaVel/DemoDatabases.
    /// </summary>
    public string GetWritableFolder(string folderName)
    {
        string basePath;

        // Windows and macOS are tested first, so the Linux branch and the working-directory
        // fallback only apply to other platforms.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            basePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            basePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                "Library",
                "Application Support"
            );
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            // The variable's value is used verbatim; a whitespace-only value counts as unset and
            // falls through to ~/.local/share.
            var configuredBase = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

            if (!string.IsNullOrWhiteSpace(configuredBase))
            {
                basePath = configuredBase;
            }
            else
            {
                basePath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    ".local",
                    "share"
                );
            }
        }
        else
        {
            // On any other platform the root depends on where the process was started, so two
            // launches can resolve different folders.
            basePath = Directory.GetCurrentDirectory();
        }

        var mainFolder = Path.Combine(basePath, "PeltaVel");

        if (!Directory.Exists(mainFolder))
        {
            Directory.CreateDirectory(mainFolder);
        }

        // If folderName is an absolute path, Path.Combine drops mainFolder and the result leaves
        // the PeltaVel root entirely.
        var resultPath = string.IsNullOrWhiteSpace(folderName)
            ? mainFolder
            : Path.Combine(mainFolder, folderName);

        if (!Directory.Exists(resultPath))
        {
            Directory.CreateDirectory(resultPath);
        }

        LastResolvedPath = resultPath;

        return resultPath;
    }

    /// <summary>
    /// Nothing is created here. Example: with the exe in C:\App\bin\Debug and a folder C:\App\Libs,
    /// the candidates tried are bin\Debug, then bin, then C:\App, and the call returns C:\App\Libs.
    /// </summary>
    public string GetInstallationFolder(string folderName)
    {
        // If no candidate contains folderName, the base falls back to the executable's directory,
        // so the returned path may not exist.
        var basePath = ResolveInstallationBasePath(folderName);
        var resultPath = string.IsNullOrWhiteSpace(folderName)
            ? basePath
            : Path.Combine(basePath, folderName);

        LastResolvedPath = resultPath;

        return resultPath;
    }

    public string GetProgramFiles32(string folderName)
    {
        // Not created. Where the platform has no such folder, GetFolderPath yields an empty string
        // and the result is just folderName, a relative path.
        var basePath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        var resultPath = string.IsNullOrWhiteSpace(folderName)
            ? basePath
            : Path.Combine(basePath, folderName);

        LastResolvedPath = resultPath;

        return resultPath;
    }

    public string GetProgramFiles64(string folderName)
    {
        var basePath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var resultPath = string.IsNullOrWhiteSpace(folderName)
            ? basePath
            : Path.Combine(basePath, folderName);

        LastResolvedPath = resultPath;

        return resultPath;
    }

    public string GetDemoDatabasesFolder()
    {
        // Creates the DemoDatabases folder on every call if it is missing.
        return GetWritableFolder("DemoDatabases");
    }

    public string GetInstalledDemoAssetsFolder()
    {
        // Probes for "Libs" through ResolveInstallationBasePath; the installed database, script
        // and report-viewer getters all resolve to this same folder.
        var resultPath = GetInstallationFolder("Libs");
        LastResolvedPath = resultPath;

        return resultPath;
    }

    public string GetInstalledDemoDatabasesFolder()
    {
        var resultPath = GetInstalledDemoAssetsFolder();
        LastResolvedPath = resultPath;

        return resultPath;
    }

    public string GetInstalledDemoScriptsFolder()
    {
        var resultPath = GetInstalledDemoAssetsFolder();
        LastResolvedPath = resultPath;

        return resultPath;
    }

    public string GetDemoSQLiteFolder()
    {
        // A SQLite subfolder under the writable DemoDatabases folder. The SQL Server and
        // PostgreSQL getters below follow the same create-if-missing pattern.
        var resultPath = Path.Combine(GetDemoDatabasesFolder(), "SQLite");

        if (!Directory.Exists(resultPath))
        {
            Directory.CreateDirectory(resultPath);
        }

        LastResolvedPath = resultPath;

        return resultPath;
    }

    public string GetDemoSqlServerFolder()
    {
        var resultPath = Path.Combine(GetDemoDatabasesFolder(), "SQLServer");

        if (!Directory.Exists(resultPath))
        {
            Directory.CreateDirectory(resultPath);
        }

        LastResolvedPath = resultPath;

        return resultPath;
    }

    public string GetDemoPostgreSQLFolder()
    {
        var resultPath = Path.Combine(GetDemoDatabasesFolder(), "PostgreSQL");

        if (!Directory.Exists(resultPath))
        {
            Directory.CreateDirectory(resultPath);
        }

        LastResolvedPath = resultPath;

        return resultPath;
    }

    public string GetInstalledDemoSQLiteFolder()
    {
        // Each installed per-engine folder getter returns the shared Libs folder, so the installed
        // files are told apart only by their file names.
        var resultPath = GetInstalledDemoDatabasesFolder();
        LastResolvedPath = resultPath;

        return resultPath;
    }

    public string GetInstalledDemoSqlServerFolder()
    {
        var resultPath = GetInstalledDemoScriptsFolder();
        LastResolvedPath = resultPath;

        return resultPath;
    }

    public string GetInstalledDemoPostgreSQLFolder()
    {
        var resultPath = GetInstalledDemoScriptsFolder();
        LastResolvedPath = resultPath;

        return resultPath;
    }

    public string GetDemoSQLiteDatabasePath()
    {
        // Only the folder is created; the database file itself is neither checked nor created.
        var resultPath = Path.Combine(GetDemoSQLiteFolder(), "Chinook_Sqlite.aidb");
        LastResolvedPath = resultPath;

        return resultPath;
    }

    public string GetInstalledDemoSQLiteDatabasePath()
    {
        var resultPath = Path.Combine(GetInstalledDemoSQLiteFolder(), "Chinook_Sqlite.aidb");
        LastResolvedPath = resultPath;

        return resultPath;
    }

    public string GetDemoSqlServerScriptPath()
    {
        // The writable script is named PeltaVelDemo.sql, while the installed script path at
        // GetInstalledDemoSqlServerScriptPath uses a different name.
        var resultPath = Path.Combine(GetDemoSqlServerFolder(), "PeltaVelDemo.sql");
        LastResolvedPath = resultPath;

        return resultPath;
    }

    public string GetInstalledDemoSqlServerScriptPath()
    {
        var resultPath = Path.Combine(GetInstalledDemoSqlServerFolder(), "Chinook_SqlServer.sql");
        LastResolvedPath = resultPath;

        return resultPath;
    }

    public string GetDemoPostgreSQLScriptPath()
    {
        var resultPath = Path.Combine(GetDemoPostgreSQLFolder(), "PeltaVelDemo.sql");
        LastResolvedPath = resultPath;

        return resultPath;
    }

    public string GetInstalledDemoPostgreSQLScriptPath()
    {
        var resultPath = Path.Combine(GetInstalledDemoPostgreSQLFolder(), "Chinook_PostgreSQL.sql");
        LastResolvedPath = resultPath;

        return resultPath;
    }

    public string GetDemoBuildWorkspaceFolder()
    {
        // Created on call, next to the per-engine folders under DemoDatabases.
        var resultPath = Path.Combine(GetDemoDatabasesFolder(), "BuildWorkspace");

        if (!Directory.Exists(resultPath))
        {
            Directory.CreateDirectory(resultPath);
        }

        LastResolvedPath = resultPath;

        return resultPath;
    }

    public string GetDemoExportsFolder()
    {
        var resultPath = Path.Combine(GetDemoDatabasesFolder(), "Exports");

        if (!Directory.Exists(resultPath))
        {
            Directory.CreateDirectory(resultPath);
        }

        LastResolvedPath = resultPath;

        return resultPath;
    }

    private string ResolveInstallationBasePath(string folderName)
    {
        // Returns the first candidate that holds folderName as either a directory or a file. With
        // an empty name the very first candidate wins, which on macOS inside a bundle is
        // Contents/Resources.
        foreach (var candidatePath in EnumerateInstallationBasePaths())
        {
            if (string.IsNullOrWhiteSpace(folderName))
                return candidatePath;

            var relativeCandidatePath = Path.Combine(candidatePath, folderName);

            if (Directory.Exists(relativeCandidatePath) || File.Exists(relativeCandidatePath))
                return candidatePath;
        }

        return NormalizePath(AppContext.BaseDirectory);
    }

    /// <summary>
    /// Candidates come lazily in this order: macOS bundle folders, then each ancestor of the
    /// executable's directory up to the root, then each ancestor of the working directory. The
    /// resolver stops pulling as soon as it finds a match.
    /// </summary>
    private System.Collections.Generic.IEnumerable<string> EnumerateInstallationBasePaths()
    {
        // Case-insensitive dedupe: with base /opt/app/bin and working directory /opt/app, the
        // yields are /opt/app/bin, /opt/app, /opt and /, and the second walk adds nothing new.
        var seen = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var candidatePath in EnumerateMacBundleBasePaths())
        {
            var normalizedCandidatePath = NormalizePath(candidatePath);

            if (seen.Add(normalizedCandidatePath))
                yield return normalizedCandidatePath;
        }

        foreach (var startPath in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
        {
            if (string.IsNullOrWhiteSpace(startPath))
                continue;

            var current = NormalizePath(startPath);

            // The walk ends at the filesystem root, where GetParent returns null.
            while (!string.IsNullOrWhiteSpace(current))
            {
                if (seen.Add(current))
                    yield return current;

                var parent = Directory.GetParent(current);
                current = parent?.FullName;
            }
        }
    }

    /// <summary>
    /// Yields nothing off macOS. Results are not normalized here; the caller normalizes them and
    /// removes duplicates.
    /// </summary>
    private System.Collections.Generic.IEnumerable<string> EnumerateMacBundleBasePaths()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            yield break;

        foreach (var startPath in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
        {
            if (string.IsNullOrWhiteSpace(startPath))
                continue;

            var current = new DirectoryInfo(NormalizePath(startPath));

            while (current != null)
            {
                // Starting in /Applications/X.app/Contents/MacOS, this yields
                // .../Contents/Resources and then .../Contents, so bundled resources are probed
                // before the bundle's Contents folder.
                if (string.Equals(current.Name, "MacOS", StringComparison.OrdinalIgnoreCase) &&
                    current.Parent != null &&
                    string.Equals(current.Parent.Name, "Contents", StringComparison.OrdinalIgnoreCase))
                {
                    yield return Path.Combine(current.Parent.FullName, "Resources");
                    yield return current.Parent.FullName;
                }

                // This case covers a start path inside Contents/Resources. Because the walk keeps
                // climbing, each bundle found on the way up contributes its pair.
                if (string.Equals(current.Name, "Resources", StringComparison.OrdinalIgnoreCase) &&
                    current.Parent != null &&
                    string.Equals(current.Parent.Name, "Contents", StringComparison.OrdinalIgnoreCase))
                {
                    yield return current.FullName;
                    yield return current.Parent.FullName;
                }

                current = current.Parent;
            }
        }
    }

    public string GetPhiModelFolder()
    {
        // Prefers the model under Program Files\PeltaVel\Models, then falls back to the per-user
        // Models folder.
        var programFilesPath = GetProgramFiles64("PeltaVel");
        var phiModelPath = Path.Combine(
            programFilesPath,
            "Models",
            "Phi-4-mini-instruct-onnx",
            "cpu-int4-rtn-block-32-acc-level-4"
        );

        if (!Directory.Exists(phiModelPath))
        {
            // The fallback creates the writable Models folder but not the nested model subfolders,
            // so the returned path may not exist.
            phiModelPath = Path.Combine(
                GetWritableFolder("Models"),
                "Phi-4-mini-instruct-onnx",
                "cpu-int4-rtn-block-32-acc-level-4"
            );
        }

        LastResolvedPath = phiModelPath;

        return phiModelPath;
    }

    string NormalizePath(string path)
    {
        // GetFullPath resolves relative paths against the current directory and collapses ".."
        // segments, but it keeps the letter case, so duplicates are caught by the
        // OrdinalIgnoreCase sets.
        return Path.GetFullPath(path);
    }

    public string GetSavedReportsDatabasePath()
    {
        // This is the writable per-user Libs folder, which differs from the installed Libs folder
        // returned by GetInstalledDemoAssetsFolder.
        var savedReportsFolder = GetWritableFolder("Libs");
        var savedReportsPath = Path.Combine(savedReportsFolder, "SavedReports.aidb");
        LastResolvedPath = savedReportsPath;

        return savedReportsPath;
    }

    public string GetReportViewerDllPath()
    {
        var libsFolder = GetInstalledDemoAssetsFolder();
        // Whether the DLL exists is not checked.
        var dllPath = Path.Combine(libsFolder, "PeltaVel.ReportViewer.dll");

        LastResolvedPath = dllPath;

        return dllPath;
    }

    /// <summary>
    /// Same platform rules as GetWritableFolder, but the root folder is named by appName instead of
    /// PeltaVel.
    /// </summary>
    public string GetWritableAppFolder(string appName, string folderName = "")
    {
        string basePath;

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            basePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            basePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                "Library",
                "Application Support"
            );
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            var configuredBase = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

            if (!string.IsNullOrWhiteSpace(configuredBase))
            {
                basePath = configuredBase;
            }
            else
            {
                basePath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    ".local",
                    "share"
                );
            }
        }
        else
        {
            basePath = Directory.GetCurrentDirectory();
        }

        // An empty appName makes Path.Combine return basePath, so the data root itself becomes the
        // main folder.
        var mainFolder = Path.Combine(basePath, appName);

        if (!Directory.Exists(mainFolder))
        {
            Directory.CreateDirectory(mainFolder);
        }

        var resultPath = string.IsNullOrWhiteSpace(folderName)
            ? mainFolder
            : Path.Combine(mainFolder, folderName);

        if (!Directory.Exists(resultPath))
        {
            Directory.CreateDirectory(resultPath);
        }

        LastResolvedPath = resultPath;

        return resultPath;
    }

    public string GetOllamaFolder()
    {
        // Resolved like any installation folder and not created; without an Ollama folder it falls
        // back under the executable's directory.
        var resultPath = GetInstallationFolder("Ollama");
        LastResolvedPath = resultPath;

        return resultPath;
    }

    public string GetOllamaExecutableFileName()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return "ollama.exe";
        }

        return "ollama";
    }

    public string GetOllamaExePath()
    {
        // ".exe" is appended only on Windows.
        var exeFileName = GetOllamaExecutableFileName();

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // This Program Files location is checked on Windows only and before any other.
            var programFilesOllamaExePath = Path.Combine(
                GetProgramFiles64("PeltaVel"),
                "Ollama",
                exeFileName
            );

            if (File.Exists(programFilesOllamaExePath))
            {
                LastResolvedPath = programFilesOllamaExePath;

                return programFilesOllamaExePath;
            }
        }

        // Second choice: the executable found through the installation-folder probe.
        var exePath = Path.Combine(GetOllamaFolder(), exeFileName);

        if (File.Exists(exePath))
        {
            LastResolvedPath = exePath;

            return exePath;
        }

        // Last resort: the per-user Ollama folder is created, but the returned executable path is
        // not checked for existence.
        var writableExePath = Path.Combine(GetWritableFolder("Ollama"), exeFileName);
        LastResolvedPath = writableExePath;

        return writableExePath;
    }

    public string GetOllamaLibFolder()
    {
        // Built under the installation folder; neither this folder nor the backend subfolders
        // below are checked or created.
        var resultPath = Path.Combine(GetOllamaFolder(), "lib", "ollama");
        LastResolvedPath = resultPath;

        return resultPath;
    }

    public string GetOllamaCuda12Folder()
    {
        var resultPath = Path.Combine(GetOllamaLibFolder(), "cuda_v12");
        LastResolvedPath = resultPath;

        return resultPath;
    }

    public string GetOllamaCuda13Folder()
    {
        var resultPath = Path.Combine(GetOllamaLibFolder(), "cuda_v13");
        LastResolvedPath = resultPath;

        return resultPath;
    }

    public string GetOllamaVulkanFolder()
    {
        var resultPath = Path.Combine(GetOllamaLibFolder(), "vulkan");
        LastResolvedPath = resultPath;

        return resultPath;
    }

    public string GetOllamaModelsFolder()
    {
        // Both levels, Ollama and Ollama/Models, are created under the writable root.
        var resultPath = GetWritableFolder(Path.Combine("Ollama", "Models"));
        LastResolvedPath = resultPath;

        return resultPath;
    }

    public System.Collections.Generic.IReadOnlyList<string> GetOllamaProcessPathFolders()
    {
        // Order is the executable's folder, then lib/ollama, then the cuda_v12, cuda_v13 and
        // vulkan folders; none are checked for existence.
        var folders = new System.Collections.Generic.List<string>();

        folders.Add(GetOllamaFolder());
        folders.Add(GetOllamaLibFolder());
        folders.Add(GetOllamaCuda12Folder());
        folders.Add(GetOllamaCuda13Folder());
        folders.Add(GetOllamaVulkanFolder());

        return folders;
    }

    public string GetOllamaHostValue()
    {
        var raw = Environment.GetEnvironmentVariable("OLLAMA_HOST");

        if (!string.IsNullOrWhiteSpace(raw))
            return NormalizeOllamaHostValue(raw);

        return "localhost:11434";
    }

    public System.Collections.Generic.IReadOnlyList<string> GetOllamaApiBaseUrls()
    {
        var urls = new System.Collections.Generic.List<string>();
        var seen = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void AddUrl(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return;

            var normalized = NormalizeOllamaApiBaseUrl(value);

            if (seen.Add(normalized))
                urls.Add(normalized);
        }

        var configured = Environment.GetEnvironmentVariable("OLLAMA_HOST");
        if (!string.IsNullOrWhiteSpace(configured))
            AddUrl(configured);

        AddUrl("localhost:11434");
        AddUrl("127.0.0.1:11434");

        return urls;
    }

    public System.Collections.Generic.IReadOnlyList<string> GetOllamaTagsApiUrls()
    {
        return GetOllamaApiBaseUrls()
            .Select(x => x.TrimEnd('/') + "/api/tags")
            .ToList();
    }

    public System.Collections.Generic.IReadOnlyList<string> GetOllamaGenerateApiUrls()
    {
        return GetOllamaApiBaseUrls()
            .Select(x => x.TrimEnd('/') + "/api/generate")
            .ToList();
    }

    private string NormalizeOllamaHostValue(string value)
    {
        // Only a scheme at the start, after trimming, is removed.
        var result = value.Trim();

        if (result.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            result = result.Substring("http://".Length);

        if (result.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            result = result.Substring("https://".Length);

        return result.TrimEnd('/');
    }

    private string NormalizeOllamaApiBaseUrl(string value)
    {
        var result = value.Trim();

        if (!result.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !result.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            result = "http://" + result;
        }

        return result.TrimEnd('/');
    }
}
