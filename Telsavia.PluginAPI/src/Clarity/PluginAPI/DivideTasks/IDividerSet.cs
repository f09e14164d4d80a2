/*
 * Declares a generic read-only view of items split into chunks, with counts and chunk access by
 * index.
 */
namespace Clarity.PluginAPI.DivideTasks
{
    public interface IDividerSet<T>
    {
        int ChunkCount { get; }
        int TotalCount { get; }
        T[] FirstChunk { get; }
        T[] GetChunk(int i);
        T[] AllItems { get; }
        string GetChunkAsSubsetList(int chunkIndex);
    }
}
