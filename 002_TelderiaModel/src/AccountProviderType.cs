namespace Telderia.Model
{
    /// <summary>
    /// The sign-in method of an account: the own service, OAuth providers, or IMAP providers.
    /// </summary>
    public enum AccountProviderType
    {
        TeldeRia,
        Google,
        Outlook,
        Hotmail,
        Yahoo,
        Rambler,
        Yandex,
        Other
    }
}
