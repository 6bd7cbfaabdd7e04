namespace NorreRio.Models
{
    /// <summary>
    /// The sync config of one Melreria file. A file without one sends its rows with
    /// InstallationCode "0".
    /// </summary>
    public class WmSyncConfig
    {
        public string? InstallationCode { get; set; }
    }
}
