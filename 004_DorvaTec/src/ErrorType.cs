namespace DorvaTec
{
    /// <summary>
    /// Where a sign-in error comes from: the account's sign-in, or the external domain settings.
    /// </summary>
    public enum ErrorType
    {
        Auth,
        DomainSettings
    }
}
