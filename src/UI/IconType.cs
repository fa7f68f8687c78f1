/*
 * Names two icon kinds: Configuration and Availability.
 */
namespace ElriZa.UI
{
    public enum IconType
    {
        Configuration,
        Availability
    }
}
