/*
 * Chooses how Scanner checks a code; WithoutVerification takes its default branch.
 */
namespace ElriZa.Core.Enum
{
    public enum TypeMarkingCodeVerificationEnum
    {
        WithoutVerification,

        LocalTSPIoT,

        CloudTSPIoT,

        CheckingForPermissiveRegime
    }
}
