/*
 * Describes one root: its numeric id, name and private flag.
 */
namespace Meltenex.Protocol;

public sealed record ExploreRootEntry(int Id, string Name, bool IsPrivate);
