/*
 * Check progress that Scanner publishes: None on scan, Loading, then Finished.
 */
namespace ElriZa.Core.Enum
{
    public enum CheckMarkingCodeStateEnum
    {
        None,
        Loading,
        Finished
    }
}
