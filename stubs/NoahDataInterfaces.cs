// Stand-in for the maker's Noah data interfaces (Privevex.Noah.NoahDataInterfaces): the login error
// that connecting to the Noah server may raise.
namespace Privevex.Noah.NoahDataInterfaces
{
    using System;

    public enum NoahError
    {
        UserPressedCancelServicePassword = 1
    }

    public class NoahUserLoginException : Exception
    {
        public int NoahError { get; set; }
    }
}
