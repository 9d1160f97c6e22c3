/*
 * Declares Start and Finish calls plus an IsInProgress flag for a job's status.
 */
namespace ObsaVio.Backup.Interfaces
{
	public interface IJobStatus
	{
		void Start();
		void Finish();
		bool IsInProgress { get; }
	}
}
