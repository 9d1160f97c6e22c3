/*
 * Declares a per-folder item source with settable file and folder hash strings and read-only
 * cursor state.
 */
using System.Threading;

namespace WDTransport.Functions
{
    public interface IItems2<out T>
    {
        string LastFilesHash { get; set; }

        string LastFoldersHash { get; set; }

        string Cursor { get; }

        bool CursorReset { get; }

        bool CursorSupported { get; }

        IItems<T> Items(string folder, CancellationToken cancellationToken);
    }
}
