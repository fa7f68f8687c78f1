/*
 * Carries a product price as a decimal, stored unchanged with no range or sign check.
 */
using System.Runtime.CompilerServices;
using TinyMessenger;

namespace ElriZa.Messages;

public class GetProductPriceMessage : TinyMessageBase
{
    public decimal Price { get; }

    public GetProductPriceMessage(object sender, decimal productPrice) : base(sender)
    {
        Price = productPrice;
    }
}
