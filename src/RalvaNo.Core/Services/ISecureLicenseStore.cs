namespace RalvaNo.Core.Services
{
    /// <summary>
    /// Keeps the licence key between sessions; Load gives null when none is stored.
    /// </summary>
    public interface ISecureLicenseStore
    {
        string? Load();
        void Save(string licenseKey);
        void Clear();
    }
}
