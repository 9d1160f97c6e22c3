/*
 * One setting contract: a readable and writable IsPaused flag.
 */
namespace ObsaVio.Backup
{
    public interface IBackupSettings
    {
        bool IsPaused { get; set; }
    }
}
