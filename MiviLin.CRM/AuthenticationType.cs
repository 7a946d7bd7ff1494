namespace MiviLin.CRM
{
    /// <summary>
    /// How the CRM services sign in; the values are those of the CRM authentication token.
    /// </summary>
    public enum AuthenticationType
    {
        AD = 0,
        Passport = 1,
        Spla = 2
    }
}
