/*
 * An empty interface: an implementer has no members to provide.
 */
namespace ObsaVio.Backup
{
    public interface IBackupPlanService
    {
    }
}
