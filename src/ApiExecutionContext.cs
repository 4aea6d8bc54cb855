namespace VALNEVIK.AccountRight.API.Core.Hosting
{
    public enum InstallationContext
    {
        Private,
        Public
    }

    public enum AuthenticationMode
    {
        ApiKey
    }

    /// <summary>
    /// What the hosted API is told about the installation it runs in.
    /// </summary>
    public class ApiExecutionContext
    {
        public InstallationContext InstallationContext { get; set; }
        public AuthenticationMode AuthenticationMode { get; set; }
    }
}
