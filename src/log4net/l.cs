namespace log4net
{
    /// <summary>
    /// Holds the logger that the project's classes share through <c>using static log4net.l;</c>.
    /// </summary>
    internal static class l
    {
        public static readonly ILog log = LogManager.GetLogger("NoahWebIntegrationGUIStart");
    }
}
