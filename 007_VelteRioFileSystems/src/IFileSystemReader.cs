/*
 * Declares a named contract whose implementers return files, given a limit and a cancellation
 * token.
 */
using VelteRio.Core;
using VelteRio.Disk;
using System.Collections.Generic;
using System.Threading;
namespace VelteRio.FileSystems;
public interface IFileSystemReader
{
    string Name { get; }
    IReadOnlyList<FsFile> ListFiles(int maxFiles, CancellationToken ct);
}
