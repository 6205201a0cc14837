// Stand-in for the Windows shell's COM interop types (Shell32) that RecycleBinHelper uses: only the members it calls.
// COM activation does not exist under Mono, so these let the code build; no object implements them here.
using System.Collections;

namespace Shell32
{
    public interface Shell
    {
        Folder NameSpace(object folder);
    }

    public interface Folder
    {
        FolderItems Items();
        string GetDetailsOf(object item, int column);
    }

    public interface FolderItems : IEnumerable
    {
    }

    public interface FolderItem
    {
        string Path { get; }
        bool IsFolder { get; }
    }
}
