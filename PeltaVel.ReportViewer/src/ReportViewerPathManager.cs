/*
 * Resolves filesystem locations for a report viewer: per-user writable folders under an
 * OS-specific data root, installed asset folders found by probing upward from the app base
 * directory and working directory (plus macOS bundle layout), and fixed paths for demo databases,
 * scripts, exports and a model folder. The writable getters create any missing directories as a
 * side effect, while the installation and Program Files getters only compute paths. Each public
 * getter records its result in LastResolvedPath, so composite getters let nested calls set it
 * first and then overwrite it with their own result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

public class ReportViewerPathManager
{
    /// <summary>
    /// Null until the first getter call on this instance, then holds the path returned by the most
    /// recent public getter.
    /// </summary>
    public string LastResolvedPath { get; private set; }

    public ReportViewerPathManager()
    {
        // Default constructor without DI - uses Environment directly
    }

    /// <summary>
    /// Returns the platform-appropriate writable PeltaVel folder (and optional subfolder),
    /// creating it when it does not exist yet.
    /// </summary>
    public string GetWritableFolder(string folderName)
    {
        string basePath;

        // Platforms are tested in order Windows, macOS, Linux; anything else falls through to the
        // working directory, so on such a platform the result depends on where the process was
        // started.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            basePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            // On macOS .NET maps MyDocuments to the home directory, so this yields
            // ~/Library/Application Support.
            basePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Library", "Application Support");
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            var xdgDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // An XDG_DATA_HOME that is set but blank or whitespace is treated as unset and falls
            // back to ~/.local/share.
            if (!string.IsNullOrWhiteSpace(xdgDataHome))
            {
                basePath = xdgDataHome;
            }
            else
            {
                basePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
            }
        }
        else
        {
            basePath = Directory.GetCurrentDirectory();
        }

        var appPath = Path.Combine(basePath, "PeltaVel");

        if (!Directory.Exists(appPath))
        {
            Directory.CreateDirectory(appPath);
        }

        // Null, empty or whitespace folderName returns the PeltaVel root itself.
        var targetPath = string.IsNullOrWhiteSpace(folderName)
            ? appPath
            : Path.Combine(appPath, folderName);

        // If folderName is an absolute path, Path.Combine drops appPath and that path is used and
        // created as given.
        if (!Directory.Exists(targetPath))
        {
            Directory.CreateDirectory(targetPath);
        }

        LastResolvedPath = targetPath;
        return targetPath;
    }
    /// <summary>
    /// Only computes the path and never creates it; if no candidate base contains folderName, the
    /// result is folderName under the app base directory whether or not it exists. Example: base
    /// /opt/app/bin/ with "Libs" checks /opt/app/bin/Libs, /opt/app/Libs, /opt/Libs and /Libs,
    /// returning the first that exists.
    /// </summary>
    public string GetInstallationFolder(string folderName)
    {
        var resolvedBasePath = ResolveInstallationBasePath(folderName);
        var targetPath = string.IsNullOrWhiteSpace(folderName) ? resolvedBasePath : Path.Combine(resolvedBasePath, folderName);
        LastResolvedPath = targetPath;
        return targetPath;
    }

    public string GetProgramFiles32(string folderName)
    {
        // GetFolderPath returns an empty string where the folder does not exist on the platform,
        // and Path.Combine then yields folderName alone as a relative path.
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        var targetPath = string.IsNullOrWhiteSpace(folderName) ? programFiles : Path.Combine(programFiles, folderName);
        LastResolvedPath = targetPath;
        return targetPath;
    }

    public string GetProgramFiles64(string folderName)
    {
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var targetPath = string.IsNullOrWhiteSpace(folderName) ? programFiles : Path.Combine(programFiles, folderName);
        LastResolvedPath = targetPath;
        return targetPath;
    }

    /// <summary>
    /// Creates the DemoDatabases folder under the writable root if missing; the demo subfolder
    /// getters below build on it.
    /// </summary>
    public string GetDemoDatabasesFolder()
    {
        return GetWritableFolder("DemoDatabases");
    }

    public string GetInstalledDemoAssetsFolder()
    {
        var targetPath = GetInstallationFolder("Libs");
        LastResolvedPath = targetPath;
        return targetPath;
    }

    public string GetInstalledDemoDatabasesFolder()
    {
        // Installed demo databases and scripts both resolve to the same installed Libs folder.
        var targetPath = GetInstalledDemoAssetsFolder();
        LastResolvedPath = targetPath;
        return targetPath;
    }

    public string GetInstalledDemoScriptsFolder()
    {
        var targetPath = GetInstalledDemoAssetsFolder();
        LastResolvedPath = targetPath;
        return targetPath;
    }

    public string GetDemoSQLiteFolder()
    {
        // Each writable demo subfolder is created on demand so callers can write into it
        // immediately.
        var folder = Path.Combine(GetDemoDatabasesFolder(), "SQLite");
        if (!Directory.Exists(folder))
        {
            Directory.CreateDirectory(folder);
        }
        LastResolvedPath = folder;
        return folder;
    }

    public string GetDemoSqlServerFolder()
    {
        var folder = Path.Combine(GetDemoDatabasesFolder(), "SQLServer");
        if (!Directory.Exists(folder))
        {
            Directory.CreateDirectory(folder);
        }
        LastResolvedPath = folder;
        return folder;
    }

    public string GetDemoPostgreSQLFolder()
    {
        var folder = Path.Combine(GetDemoDatabasesFolder(), "PostgreSQL");
        if (!Directory.Exists(folder))
        {
            Directory.CreateDirectory(folder);
        }
        LastResolvedPath = folder;
        return folder;
    }

    public string GetInstalledDemoSQLiteFolder()
    {
        var targetPath = GetInstalledDemoDatabasesFolder();
        LastResolvedPath = targetPath;
        return targetPath;
    }

    public string GetInstalledDemoSqlServerFolder()
    {
        var targetPath = GetInstalledDemoScriptsFolder();
        LastResolvedPath = targetPath;
        return targetPath;
    }

    public string GetInstalledDemoPostgreSQLFolder()
    {
        var targetPath = GetInstalledDemoScriptsFolder();
        LastResolvedPath = targetPath;
        return targetPath;
    }

    public string GetDemoSQLiteDatabasePath()
    {
        // Only builds the file path; the database file itself is neither checked nor created.
        var path = Path.Combine(GetDemoSQLiteFolder(), "Chinook_Sqlite.aidb");
        LastResolvedPath = path;
        return path;
    }

    public string GetInstalledDemoSQLiteDatabasePath()
    {
        var path = Path.Combine(GetInstalledDemoSQLiteFolder(), "Chinook_Sqlite.aidb");
        LastResolvedPath = path;
        return path;
    }

    public string GetDemoSqlServerScriptPath()
    {
        // The writable script name differs from the installed script's file name, so code that
        // copies one to the other must rename it.
        var path = Path.Combine(GetDemoSqlServerFolder(), "PeltaVelDemo.sql");
        LastResolvedPath = path;
        return path;
    }

    public string GetInstalledDemoSqlServerScriptPath()
    {
        var path = Path.Combine(GetInstalledDemoSqlServerFolder(), "Chinook_SqlServer.sql");
        LastResolvedPath = path;
        return path;
    }

    public string GetDemoPostgreSQLScriptPath()
    {
        var path = Path.Combine(GetDemoPostgreSQLFolder(), "PeltaVelDemo.sql");
        LastResolvedPath = path;
        return path;
    }

    public string GetInstalledDemoPostgreSQLScriptPath()
    {
        var path = Path.Combine(GetInstalledDemoPostgreSQLFolder(), "Chinook_PostgreSQL.sql");
        LastResolvedPath = path;
        return path;
    }

    public string GetDemoBuildWorkspaceFolder()
    {
        var folder = Path.Combine(GetDemoDatabasesFolder(), "BuildWorkspace");
        if (!Directory.Exists(folder))
        {
            Directory.CreateDirectory(folder);
        }
        LastResolvedPath = folder;
        return folder;
    }

    public string GetDemoExportsFolder()
    {
        var folder = Path.Combine(GetDemoDatabasesFolder(), "Exports");
        if (!Directory.Exists(folder))
        {
            Directory.CreateDirectory(folder);
        }
        LastResolvedPath = folder;
        return folder;
    }

    /// <summary>
    /// A blank folderName returns the first candidate base without checking anything; otherwise the
    /// first base that contains folderName wins, with the app base directory as the last resort.
    /// </summary>
    private string ResolveInstallationBasePath(string folderName)
    {
        foreach (var candidateBase in EnumerateInstallationBasePaths())
        {
            if (string.IsNullOrWhiteSpace(folderName))
            {
                return candidateBase;
            }

            var candidatePath = Path.Combine(candidateBase, folderName);
            // Either a directory or a file with that name counts as a match.
            if (Directory.Exists(candidatePath) || File.Exists(candidatePath))
            {
                return candidateBase;
            }
        }

        return NormalizePath(AppContext.BaseDirectory);
    }

    private IEnumerable<string> EnumerateInstallationBasePaths()
    {
        // Paths differing only in letter case are treated as one, so a base reached from both
        // start paths or from the bundle probe is yielded once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var bundleBase in EnumerateMacBundleBasePaths())
        {
            var normalized = NormalizePath(bundleBase);
            if (seen.Add(normalized))
            {
                yield return normalized;
            }
        }

        // Order: bundle bases first, then every ancestor of the app base directory up to the root,
        // then ancestors of the working directory not already seen.
        foreach (var startPath in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
        {
            if (string.IsNullOrWhiteSpace(startPath))
            {
                continue;
            }

            var current = NormalizePath(startPath);
            while (!string.IsNullOrWhiteSpace(current))
            {
                if (seen.Add(current))
                {
                    yield return current;
                }

                // GetParent returns null at the filesystem root, which ends the walk.
                current = Directory.GetParent(current)?.FullName;
            }
        }
    }

    private IEnumerable<string> EnumerateMacBundleBasePaths()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            yield break;
        }

        // Walks up from each start path looking for a Contents/MacOS or Contents/Resources pair.
        // Example: from /Applications/X.app/Contents/MacOS it yields
        // /Applications/X.app/Contents/Resources, then /Applications/X.app/Contents.
        foreach (var startPath in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
        {
            if (string.IsNullOrWhiteSpace(startPath))
            {
                continue;
            }

            var current = new DirectoryInfo(NormalizePath(startPath));
            while (current != null)
            {
                if (string.Equals(current.Name, "MacOS", StringComparison.OrdinalIgnoreCase) &&
                    current.Parent != null &&
                    string.Equals(current.Parent.Name, "Contents", StringComparison.OrdinalIgnoreCase))
                {
                    yield return Path.Combine(current.Parent.FullName, "Resources");
                    yield return current.Parent.FullName;
                }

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
        // On platforms without a Program Files folder this base is empty, so the installed path
        // becomes relative to the working directory.
        var installedPath = Path.Combine(
            GetProgramFiles64("PeltaVel"),
            "Models",
            "Phi-4-mini-instruct-onnx",
            "cpu-int4-rtn-block-32-acc-level-4");
        // When the installed model folder is absent, the writable path is used instead; only its
        // Models folder is created, not the nested model subfolders.
        if (!Directory.Exists(installedPath))
        {
            // Writable location for user-downloaded models.
            installedPath = Path.Combine(GetWritableFolder("Models"), "Phi-4-mini-instruct-onnx", "cpu-int4-rtn-block-32-acc-level-4");
        }
        LastResolvedPath = installedPath;
        return installedPath;
    }

    private string NormalizePath(string path)
    {
        // Resolves relative paths against the current directory and collapses . and .. segments,
        // so equal locations compare as equal strings in the seen set.
        return Path.GetFullPath(path);
    }

    public string GetSavedReportsDatabasePath()
    {
        // Saved reports live in the writable Libs folder, separate from the installed Libs folder
        // that GetInstallationFolder resolves.
        var path = Path.Combine(GetWritableFolder("Libs"), "SavedReports.aidb");
        LastResolvedPath = path;
        return path;
    }

    /// <summary>
    /// Same platform base rules as GetWritableFolder, but under appName instead of PeltaVel;
    /// folderName defaults to the app root.
    /// </summary>
    public string GetWritableAppFolder(string appName, string folderName = "")
    {
        // Same platform rules as GetWritableFolder; a blank appName makes Path.Combine return the
        // data root itself, which then serves as the app folder.
        string basePath;

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            basePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            basePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Library", "Application Support");
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            var xdgDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            basePath = !string.IsNullOrWhiteSpace(xdgDataHome)
                ? xdgDataHome
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
        }
        else
        {
            basePath = Directory.GetCurrentDirectory();
        }

        var appPath = Path.Combine(basePath, appName);
        if (!Directory.Exists(appPath))
            Directory.CreateDirectory(appPath);

        var targetPath = string.IsNullOrWhiteSpace(folderName)
            ? appPath
            : Path.Combine(appPath, folderName);

        if (!Directory.Exists(targetPath))
            Directory.CreateDirectory(targetPath);

        LastResolvedPath = targetPath;
        return targetPath;
    }
}
