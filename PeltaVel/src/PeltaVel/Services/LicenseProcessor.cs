/*
 * Writes and checks a machine-bound license through a SoftwareLock instance keyed by the
 * application id, storing it as lic.lic in the License folder that PathManager reports as
 * writable. WriteLicenseFile builds an encrypted line from the machine id, email, auth code and
 * options, saves it, then asks the same instance whether it is authorized. IsLicensed asks a fresh
 * instance for that status, and ClearLicense deletes the file.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using BlackBox;

namespace PeltaVel.Services
{
    /// <summary>
    /// Handles license write + verification using the SoftwareLock library.
    /// </summary>
    public static class LicenseProcessor
    {
        /// <summary>
        /// Returns false without touching disk when appId is blank. Otherwise the result is the
        /// authorization status read back after the write, not whether the save itself succeeded.
        /// Null email, code or options become empty strings before use.
        /// </summary>
        public static bool WriteLicenseFile(string appId, string email, string authCode, string options)
        {
            if (string.IsNullOrWhiteSpace(appId))
            {
                return false;
            }

            email = (email ?? string.Empty).Trim();
            authCode = (authCode ?? string.Empty).Trim();
            options = (options ?? string.Empty).Trim();

            Console.WriteLine($"[LicenseProcessor] WriteLicenseFile called for AppId={appId}, Email={email}, Options={options}");

            var lib = new SoftwareLock
            {
                AppID = appId
            };

            // The disk serial reported by the SoftwareLock instance is preferred; HDDSerial is
            // consulted only when that property is null.
            string machineId = lib.HardDiskSerial ?? HDDSerial.GetSerial(appId);
            Console.WriteLine($"[LicenseProcessor] Computed MachineId = {machineId}");

            string line = lib.BuildEncryptedLicenseLine(machineId, email, authCode, options);

            // Write to writable storage
            var pathMgr    = new PathManager();
            string licDir  = pathMgr.GetWritableFolder("License");
            string licPath = Path.Combine(licDir, "lic.lic");

            // The folder is created before saving, so a first activation has a place to write.
            Directory.CreateDirectory(licDir);
            lib.SaveStream(licPath, line);
            Console.WriteLine($"[LicenseProcessor] lic.lic written to: {licPath}");

            // Re-read and return actual authorization status
            bool authorized = lib.IsAuthorized;
            Console.WriteLine($"[LicenseProcessor] IsAuthorized AFTER write = {authorized}");

            if (!authorized)
            {
                Console.WriteLine("❌ WARNING: Write succeeded but verification failed. Check serial match in SoftwareLock.ReadLicenseFile.");
            }

            return authorized;
        }

        public static bool IsLicensed(string appId)
        {
            if (string.IsNullOrWhiteSpace(appId))
            {
                return false;
            }

            var lib = new SoftwareLock { AppID = appId };
            bool result = lib.IsAuthorized;
            Console.WriteLine($"[LicenseProcessor.IsLicensed] AppId={appId} → Authorized: {result}");
            return result;
        }

        /// <summary>
        /// Errors from locating or deleting the file are swallowed, so callers get no signal if the
        /// file remains. A file that does not exist is skipped.
        /// </summary>
        public static void ClearLicense()
        {
            try
            {
                var pathMgr    = new PathManager();
                string licDir  = pathMgr.GetWritableFolder("License");
                string licPath = Path.Combine(licDir, "lic.lic");
                if (File.Exists(licPath))
                {
                    File.Delete(licPath);
                    Console.WriteLine("[LicenseProcessor] lic.lic deleted");
                }
            }
            catch { /* best-effort */ }
        }
    }
}
