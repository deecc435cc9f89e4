using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using RalvaNo.Core.Services;

namespace RalvaNo.Security
{
    /// <summary>
    /// Persiste la license key cifrada con DPAPI (CurrentUser scope) en
    /// %LOCALAPPDATA%\RalvaNo\license.bin. DPAPI ata el cifrado al usuario
    /// + máquina: copiar el archivo a otra PC o a otro perfil de usuario lo
    /// hace ilegible.
    /// </summary>
    public sealed class DpapiLicenseStore : ISecureLicenseStore
    {
        /// <summary>
        /// Both Protect and Unprotect use this entropy. Changing the string makes every stored
        /// license.bin unreadable, and Load would then return null.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("RalvaNo.v1.license");
        private readonly string _path;

        public DpapiLicenseStore(string filePath = null)
        {
            if (filePath != null)
            {
                _path = filePath;
                string parent = Path.GetDirectoryName(_path);
                // A bare file name has no parent directory, so nothing is created.
                if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
            }
            else
            {
                string dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "RalvaNo");
                Directory.CreateDirectory(dir);
                _path = Path.Combine(dir, "license.bin");
            }
        }

        public string Load()
        {
            try
            {
                if (!File.Exists(_path)) return null;
                var enc = File.ReadAllBytes(_path);
                // This throws if another user or machine runs it, or if the bytes are damaged. The
                // catch below turns that into "no license".
                var bytes = ProtectedData.Unprotect(enc, Entropy, DataProtectionScope.CurrentUser);
                var s = Encoding.UTF8.GetString(bytes);
                // An empty or blank key reads back as null, the same as no file.
                return string.IsNullOrWhiteSpace(s) ? null : s;
            }
            catch
            {
                // Archivo corrupto o cambió el contexto -> tratar como no-licenciado.
                return null;
            }
        }

        public void Save(string licenseKey)
        {
            // Saving null stores an empty string, which Load reports as null.
            var bytes = Encoding.UTF8.GetBytes(licenseKey ?? "");
            var enc = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(_path, enc);
        }

        public void Clear()
        {
            // A failed delete is ignored, so the file may remain after Clear.
            try { if (File.Exists(_path)) File.Delete(_path); }
            catch { /* ignorar */ }
        }
    }
}
