/*
 * Navigation contract for tree nodes, with one parent link and an enumerable of children.
 */
namespace Platform.ComponentModel
{
    using System.Collections.Generic;

    public interface ITreeItem
    {
        ITreeItem Parent { get; }
        IEnumerable<ITreeItem> Children { get; }
    }
}
