/*
 * Builds a repeatable 16-character uppercase hex identifier for the current machine from an
 * application id and identifiers specific to the operating system, hashed with SHA-256. On Windows
 * it combines the registry MachineGuid with the volume serial of the drive that holds
 * PathManager's writable "License" folder. On macOS it parses the output of ioreg and diskutil.
 * Each probe catches its own failures or returns empty when it finds nothing, so a missing source
 * changes the hash instead of stopping it. GetSerial also stores its result in the static
 * sSerialNumber field.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace BlackBox
{
    public static class HDDSerial
    {
        // Used for WINDOWS only volume signal
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern bool GetVolumeInformation(
            string Volume,
            StringBuilder VolumeName,
            uint VolumeNameSize,
            out uint SerialNumber,
            out uint SerialNumberLength,
            out uint flags,
            StringBuilder fs,
            uint fs_size);

        /// <summary>
        /// Blank or null input becomes empty. Otherwise the text is trimmed, uppercased with
        /// invariant culture and stripped of all whitespace, so " ab c\n" becomes "ABC".
        /// </summary>
        private static string Normalize(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return string.Empty;
            return Regex.Replace(s.Trim().ToUpperInvariant(), @"\s+", "");
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of the input, treating null as empty, and writes each byte as two
        /// uppercase hex digits.
        /// </summary>
        private static string Sha256Hex(string input)
        {
            using var sha = SHA256.Create();
            var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(input ?? string.Empty));
            var sb = new StringBuilder(bytes.Length * 2);
            foreach (var b in bytes) sb.Append(b.ToString("X2"));
            return sb.ToString(); // 64 hex chars
        }

        /// <summary>
        /// Returns trimmed stdout, or trimmed stderr when stdout is blank, or empty on a timeout or
        /// any exception.
        /// </summary>
        private static string RunCommand(string fileName, string arguments, int timeoutMs = 2500)
        {
            try
            {
                using var p = new Process();
                p.StartInfo.FileName = fileName;
                p.StartInfo.Arguments = arguments;
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.RedirectStandardError = true;
                p.StartInfo.CreateNoWindow = true;

                p.Start();
                // On a timeout the whole process tree is killed and no output is read.
                if (!p.WaitForExit(timeoutMs))
                {
                    try { p.Kill(entireProcessTree: true); } catch { }
                    return string.Empty;
                }

                var stdout = p.StandardOutput.ReadToEnd();
                if (!string.IsNullOrWhiteSpace(stdout)) return stdout.Trim();

                // Error text may come back in place of output; the macOS regexes simply fail to
                // match it and yield empty.
                var stderr = p.StandardError.ReadToEnd();
                return string.IsNullOrWhiteSpace(stderr) ? string.Empty : stderr.Trim();
            }
            catch
            {
                return string.Empty;
            }
        }

        // WINDOWS: MachineGuid from registry
        private static string GetWindowsMachineGuid()
        {
            try
            {
                using var key = Microsoft.Win32.Registry.LocalMachine
                    .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                // A missing key or value gives null, which Normalize turns into an empty string.
                var raw = key?.GetValue("MachineGuid")?.ToString();
                return Normalize(raw);
            }
            catch
            {
                return string.Empty;
            }
        }

        // WINDOWS: Volume Serial for PathManager’s root/drive
        private static string GetWindowsVolumeSerial_FROM_PathManager()
        {
            try
            {
                // Ties the signal to whichever drive holds the writable "License" folder, so
                // relocating that folder to another volume changes the serial.
                var pm = new PathManager();
                var anyWritable = pm.GetWritableFolder("License");

                // For "D:\data\License" this gives "D:\"; a path without a root gives empty and
                // the method returns empty.
                string root = Path.GetPathRoot(anyWritable);
                if (string.IsNullOrWhiteSpace(root)) return string.Empty;

                // GetVolumeInformation expects a root like "D:\" (with trailing backslash)
                if (!root.EndsWith(Path.DirectorySeparatorChar))
                    root += Path.DirectorySeparatorChar;

                uint serial;
                uint maxLen;
                uint flags;
                // The capacity minus one is passed as each buffer size.
                var nameBuf = new StringBuilder(256);
                var fsBuf = new StringBuilder(256);

                bool ok = GetVolumeInformation(
                    root,
                    nameBuf,
                    (uint)(nameBuf.Capacity - 1),
                    out serial,
                    out maxLen,
                    out flags,
                    fsBuf,
                    (uint)(fsBuf.Capacity - 1));

                // The serial is written as a decimal number, not hex.
                return ok ? serial.ToString() : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        // MAC: Platform UUID (identifies the machine/OS install in a stable way)
        private static string GetMacPlatformUuid()
        {
            // Most reliable: parse IOPlatformUUID from ioreg
            // Example line: "IOPlatformUUID" = "6F2E1B2F-...."
            var output = RunCommand("ioreg", "-rd1 -c IOPlatformExpertDevice", timeoutMs: 2500);
            // Captures the quoted value after "IOPlatformUUID" =, ignoring case.
            var m = Regex.Match(output, @"""IOPlatformUUID""\s*=\s*""(?<v>[^""]+)""", RegexOptions.IgnoreCase);
            return m.Success ? Normalize(m.Groups["v"].Value) : string.Empty;
        }

        // MAC: System volume UUID from diskutil (ties signal to system disk)
        private static string GetMacSystemVolumeUuid()
        {
            // /System is normally part of the sealed system volume; / works too
            // diskutil info / will show "Volume UUID"
            var output = RunCommand("diskutil", "info /", timeoutMs: 2500);
            // Captures the run of hex digits and dashes after "Volume UUID:".
            var m = Regex.Match(output, @"Volume\s+UUID:\s*(?<v>[A-F0-9-]+)", RegexOptions.IgnoreCase);
            return m.Success ? Normalize(m.Groups["v"].Value) : string.Empty;
        }

        /// <summary>
        /// These fields are shared across the process; each GetSerial call overwrites
        /// sSerialNumber.
        /// </summary>
        public static string sSerialNumber = string.Empty;
        public static string sEmail = string.Empty;
        public static string sAuthorizationCode = string.Empty;

        /// <summary>
        /// Stable, deterministic signal per machine. No GET request.
        /// Windows: MachineGuid + Volume Serial (PathManager-driven root)
        /// macOS: IOPlatformUUID + System volume UUID (diskutil)
        /// </summary>
        public static string GetSerial(string appid)
        {
            // Always return exactly 16 hex chars (same input -> same output)
            string id = Normalize(appid);

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                var mg = GetWindowsMachineGuid();
                var vol = GetWindowsVolumeSerial_FROM_PathManager();

                // Labels stay in the string even when a value is empty, so a failed volume read
                // gives "VS=" and a different serial than a successful one.
                var combo = $"APP={id}|OS=WIN|MG={mg}|VS={vol}";
                // Sha256Hex always yields 64 characters, so the next step keeps the first 16,
                // which are the first 8 hash bytes.
                var final = Sha256Hex(combo);

                // Signal is 16 chars
                sSerialNumber = final.Length >= 16 ? final.Substring(0, 16) : final.PadRight(16, '0');
                return sSerialNumber;
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                var pu  = GetMacPlatformUuid();
                var vol = GetMacSystemVolumeUuid();

                // Same scheme as Windows, with the platform UUID and the system volume UUID, and
                // "MAC" as the OS tag so the hashes differ between platforms.
                var combo = $"APP={id}|OS=MAC|PU={pu}|VU={vol}";
                var final = Sha256Hex(combo);

                // Signal is 16 chars
                sSerialNumber = final.Length >= 16 ? final.Substring(0, 16) : final.PadRight(16, '0');
                return sSerialNumber;
            }
        
            // On other platforms only the app id is hashed, so every such machine with the same
            // appid gets the same serial.
            var final2 = Sha256Hex("APP=" + id + "|OS=OTHER");
            sSerialNumber = final2.Length >= 16 ? final2.Substring(0, 16) : final2.PadRight(16, '0');
            return sSerialNumber;
        }
    }
}
