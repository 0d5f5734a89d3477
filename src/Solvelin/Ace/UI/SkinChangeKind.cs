/*
 * An enum whose only member is All.
 */
namespace Solvelin.Ace.UI
{
    public enum SkinChangeKind
    {
        All
    }
}
