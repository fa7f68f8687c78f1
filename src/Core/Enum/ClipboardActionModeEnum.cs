/*
 * Three clipboard modes: no insertion, automatic insertion, or insertion plus Enter.
 */
namespace ElriZa.Core.Enum
{
    public enum ClipboardActionModeEnum
    {
        WithoutInsertion,
        AutomaticInsertion,
        AutomaticInsertionWithEnter
    }
}
