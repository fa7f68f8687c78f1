/*
 * Requests the authorization view at a given AuthStep, ShopAuth when none is passed. The step
 * cannot change afterwards.
 */
using ElriZa.Core.Enum;
using System.Runtime.CompilerServices;
using TinyMessenger;

namespace ElriZa.Messages;

public class OpenAuthorizationMessage : TinyMessageBase
{
    public AuthStep Step { get; private set; }

    public OpenAuthorizationMessage(object sender, AuthStep step = AuthStep.ShopAuth) : base(sender)
    {
        Step = step;
    }
}
