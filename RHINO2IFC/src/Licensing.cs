/*
 * Decides whether exports run licensed or under the free edition's limits, from a signed licence
 * file on disk. LicenseManager reads that file when it is built and on each Refresh, and Check
 * parses and verifies it. Take then turns the resulting state into Limits, and only Licensed
 * leaves them unbounded. Install writes new content only after it passes Check. Check runs its
 * steps in order (fields and date format, machine, expiry, key, signature), and the first failure
 * decides the state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace RHINO2IFC.Licensing
{
    public enum LicenseState
    {
        Unlicensed,
        Licensed,
        Invalid,
        Expired,
        WrongMachine,
    }

    public sealed class LicenseStatus
    {
        public LicenseState State;
        public string Message;
    }

    /// <summary>Null means no limit; the free edition sets both.</summary>
    public sealed class ExportLimits
    {
        public int? MaxEntitiesPerExport;
        public int? MaxBatchFiles;
    }

    public static class MachineId
    {
        /// <summary>A stable id of this computer, derived from its name.</summary>
        public static string Current()
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName.ToUpperInvariant()));
                // Keeps the first 8 bytes of the SHA-256 of the upper-cased name as 16 hex digits,
                // which the next line splits into four dash-joined groups of four, shaped like
                // "1A2B-3C4D-5E6F-7081".
                var hex = string.Concat(hash.Take(8).Select(b => b.ToString("X2")));
                return string.Join("-", Enumerable.Range(0, 4).Select(i => hex.Substring(i * 4, 4)));
            }
        }
    }

    public static class LicenseKeyRing
    {
        /// <summary>
        /// The vendor's RSA public keys by key id, as XML. They are not part of this source and none is made
        /// here: the ring is empty, so every licence is refused as signed with an unknown key.
        /// </summary>
        private static readonly Dictionary<string, string> Keys = new Dictionary<string, string>();

        public static RSA Embedded(string keyId)
        {
            // An unknown key id returns null, which Check reports as an unknown key instead of
            // throwing.
            if (!Keys.TryGetValue(keyId, out var xml)) return null;
            var rsa = RSA.Create();
            rsa.FromXmlString(xml);
            return rsa;
        }
    }

    /// <summary>
    /// A licence file is "key;value" lines: Licensee, MachineId, Expires (yyyy-MM-dd), KeyId, then Signature,
    /// the base64 RSA-SHA256 signature of the lines before it (joined with '\n', UTF-8).
    /// </summary>
    public sealed class LicenseManager
    {
        private const int FreeMaxEntitiesPerExport = 50;
        private const int FreeMaxBatchFiles = 3;

        private readonly Func<string, RSA> _keyLookup;
        private readonly string _licensePath;
        private readonly DateTime _buildDateUtc;

        public static string DefaultLicensePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RHINO2IFC", "License.r2ilic");

        public string MachineId { get; }
        public ExportLimits Limits { get; private set; }

        public LicenseManager(Func<string, RSA> keyLookup, string licensePath, string currentMachineId, DateTime buildDateUtc)
        {
            _keyLookup = keyLookup;
            _licensePath = licensePath;
            MachineId = currentMachineId;
            _buildDateUtc = buildDateUtc;
            // The fields must be assigned first, because Refresh reads _licensePath and Check
            // compares against MachineId; calling it here sets Limits before any caller reads
            // them.
            Refresh();
        }

        public LicenseStatus Refresh()
        {
            if (!File.Exists(_licensePath))
                return Take(new LicenseStatus { State = LicenseState.Unlicensed, Message = "free edition, no licence installed." });
            return Take(Check(File.ReadAllText(_licensePath)));
        }

        /// <summary>Only a valid licence is written and taken; otherwise the licence in force stays.</summary>
        public LicenseStatus Install(string content)
        {
            var status = Check(content);
            if (status.State != LicenseState.Licensed)
                return new LicenseStatus { State = status.State, Message = "licence not installed: " + status.Message };
            Directory.CreateDirectory(Path.GetDirectoryName(_licensePath));
            File.WriteAllText(_licensePath, content);
            return Take(status);
        }

        private LicenseStatus Take(LicenseStatus status)
        {
            // Every state other than Licensed, including Expired, WrongMachine and Invalid, falls
            // back to 50 entities per export and 3 batch files.
            Limits = status.State == LicenseState.Licensed
                ? new ExportLimits()
                : new ExportLimits { MaxEntitiesPerExport = FreeMaxEntitiesPerExport, MaxBatchFiles = FreeMaxBatchFiles };
            return status;
        }

        private LicenseStatus Check(string content)
        {
            var fields = new Dictionary<string, string>();
            var signedLines = new List<string>();
            // Trimming the trailing '\r' makes a file saved with CRLF endings verify the same as
            // one with LF endings.
            foreach (var line in (content ?? "").Split('\n').Select(l => l.TrimEnd('\r')))
            {
                var parts = line.Split(new[] { ';' }, 2);
                // A line without ';', such as a blank line, yields no field but is still part of
                // the signed data.
                if (parts.Length < 2) { signedLines.Add(line); continue; }
                var key = parts[0].Trim();
                // With a duplicated key the last value wins, yet every copy stays in the signed
                // lines.
                fields[key] = parts[1].Trim();
                // The Signature line itself is not signed, and anything after it is neither read
                // nor signed.
                if (key == "Signature") break;
                signedLines.Add(line);
            }

            string[] required = { "Licensee", "MachineId", "Expires", "KeyId", "Signature" };
            // A missing field, or an Expires value not exactly in that format (for example
            // "2030-1-5"), makes the content Invalid.
            if (required.Any(k => !fields.ContainsKey(k)) ||
                !DateTime.TryParseExact(fields["Expires"], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var expires))
                return Status(LicenseState.Invalid, "not a licence file.");
            // The machine ids are compared ignoring case.
            if (!string.Equals(fields["MachineId"], MachineId, StringComparison.OrdinalIgnoreCase))
                return Status(LicenseState.WrongMachine, $"this licence is for machine {fields["MachineId"]}, not {MachineId}.");
            // The later of now and the build date counts, so a clock set back does not revive a licence.
            var today = (DateTime.UtcNow > _buildDateUtc ? DateTime.UtcNow : _buildDateUtc).Date;
            // A licence stays valid through its Expires day: it passes on day D and fails from the
            // day after.
            if (expires.Date < today)
                return Status(LicenseState.Expired, $"this licence expired on {fields["Expires"]}.");
            var rsa = _keyLookup(fields["KeyId"]);
            if (rsa == null)
                return Status(LicenseState.Invalid, $"signed with an unknown key ({fields["KeyId"]}).");
            byte[] signature;
            try { signature = Convert.FromBase64String(fields["Signature"]); }
            catch (FormatException) { signature = new byte[0]; }
            // The signed data is exactly the lines before Signature, joined with '\n' and with no
            // trailing newline.
            var data = Encoding.UTF8.GetBytes(string.Join("\n", signedLines));
            if (!rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                return Status(LicenseState.Invalid, "the signature does not match.");
            return Status(LicenseState.Licensed, $"licensed to {fields["Licensee"]} until {fields["Expires"]}.");
        }

        private static LicenseStatus Status(LicenseState state, string message) => new LicenseStatus { State = state, Message = message };
    }
}
