// Stand-in for OtmWinClient.exe, the listener program that OtmService launches from
// "<ProgramFiles(x86)>\CalbeRo Networks Service\". That program is not part of this code; this
// one only stays running until it is ended.
using System.Threading;

namespace OtmWinClient
{
    static class Program
    {
        static void Main()
        {
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
