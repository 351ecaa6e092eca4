namespace Ixnetix
{
    /// <summary>
    /// The marketplace program whose screen is read. The names are stored in the settings file as
    /// Mode and read back with Enum.Parse.
    /// </summary>
    public enum MARKETPLACE_MODE
    {
        WILDBERRIES_DESKTOP,
        WILDBERRIES_NPOS,
        WILDBERRIES_NPOS_PLUS,
        WILDBERRIES_NPOS_PLUS_OFFLINE,
        OZON,
        YANDEX,
        YANDEX_PARTNER
    }
}
