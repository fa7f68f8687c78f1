/*
 * Maps an AuthStep to its window title text. Any value outside the two named steps gets the same
 * text as ShopAuth.
 */
namespace ElriZa.Core.Enum
{
    public static class AuthStepeExtensions
    {
        #region ToText
        public static string ToText(this AuthStep authStep)
        {
            switch (authStep)
            {
                case AuthStep.ShopAuth:
                    return "Авторизация";
                case AuthStep.CashierAuth:
                    return "Вход кассира";
                default:
                    return "Авторизация";
            }
        }
        #endregion
    }
}
