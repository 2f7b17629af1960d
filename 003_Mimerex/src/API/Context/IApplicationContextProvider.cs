namespace Mimerex.API.Context
{
    /// <summary>
    /// Tells the library who and where it runs for: the hosting application supplies it through
    /// ProviderSetting.ApplicationContextProvider.
    /// </summary>
    public interface IApplicationContextProvider
    {
        string GetApplicationName();
        int GetCurrentPersonId();
        string GetDatabaseName();
        string GetOrganization();
        string GetUserComputerName();
        string GetUserIPAddress();
        string GetConnectionString();
    }
}
