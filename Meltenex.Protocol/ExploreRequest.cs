/*
 * A user's explore request; RootId 0 asks for the root listing.
 */
namespace Meltenex.Protocol;

public sealed record ExploreRequest(string UserId, int RootId, string RelativePath)
{
    public bool IsRootListing => RootId is 0;
}
