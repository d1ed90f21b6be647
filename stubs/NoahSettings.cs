// Stand-in for the Noah settings of the maker's library (PRIVEVEX.Noah.CommonUtil): the installation
// GUID is read from the Noah server stand-in's data (see NoahAPI.cs).
namespace PRIVEVEX.Noah.CommonUtil
{
    using Privevex.Noah.NoahAPI;

    public static class NoahSettings
    {
        public static string NoahInstallationGuid
        {
            get { return (string)NoahServer.Load().Attribute("installationGuid"); }
        }
    }
}
