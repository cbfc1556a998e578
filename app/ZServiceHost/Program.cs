namespace ZServiceHost
{
    /// <summary>
    /// The service host: started by ZServiceHostClient with its channel id (and -m port, -d database, -srv
    /// servers); publishes the services of ZServiceHostCfg until the client lets it go.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            ZvitShared.Mechanics.AutomaticProcessing.Services.ZServiceHost.Run(args);
        }
    }
}
