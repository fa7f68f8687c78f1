namespace ElriZa.Core.Enum
{
    /// <summary>
    /// Enum для отображения текущего этапа авторизации
    /// </summary>
    public enum AuthStep
    {
        ShopAuth,
        CashierAuth
    }
}
