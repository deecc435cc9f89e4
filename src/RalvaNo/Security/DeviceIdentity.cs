using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace RalvaNo.Security
{
    /// <summary>
    /// Genera un fingerprint estable de la máquina: hash de nombre de máquina +
    /// usuario de Windows + un GUID aleatorio almacenado en AppData. Estable
    /// ante cambios de hardware (pero sensible a reinstalación de Windows /
    /// cambio de usuario, lo cual es deseado para licencias de workstation).
    /// </summary>
    public static class DeviceIdentity
    {
        private static string _cached;

        public static string GetFingerprint()
        {
            // The fingerprint is computed once per process. Later changes to the machine name, the
            // user or device.id are not seen until restart.
            if (_cached != null) return _cached;

            // The "|" separators keep the fields apart. Changing the order or the separator
            // changes every fingerprint and invalidates existing licenses.
            string raw = Environment.MachineName + "|" + Environment.UserName + "|" + GetOrCreateInstallId();
            using (SHA256 sha = SHA256.Create())
            {
                byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                var sb = new StringBuilder(bytes.Length * 2);
                // The 32-byte hash becomes 64 lowercase hex characters.
                foreach (var b in bytes) sb.Append(b.ToString("x2"));
                _cached = sb.ToString();
            }
            return _cached;
        }

        private static string GetOrCreateInstallId()
        {
            try
            {
                string dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "RalvaNo");
                Directory.CreateDirectory(dir);
                string idPath = Path.Combine(dir, "device.id");
                if (File.Exists(idPath))
                {
                    string existing = File.ReadAllText(idPath).Trim();
                    // An empty or whitespace-only file is treated as missing and overwritten with
                    // a fresh id.
                    if (!string.IsNullOrEmpty(existing)) return existing;
                }
                // The "N" format gives 32 hex digits with no dashes.
                string newId = Guid.NewGuid().ToString("N");
                File.WriteAllText(idPath, newId);
                return newId;
            }
            catch
            {
                // If the folder or file can't be used, the machine name stands in for the install
                // id. The fingerprint then stays the same across runs but loses its random part.
                return Environment.MachineName;
            }
        }
    }
}
