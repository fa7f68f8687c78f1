/*
 * Passes an identification code taken from a marking code as the Cis string, set once in the
 * constructor.
 */
using System.Runtime.CompilerServices;
using TinyMessenger;

namespace ElriZa.Messages
{
    internal class IdentificationCodeFromMakingCode : TinyMessageBase
    {
        public string Cis { get; }
        public IdentificationCodeFromMakingCode(object sender, string cis) : base(sender)
        {
            Cis = cis;
        }
    }
}
