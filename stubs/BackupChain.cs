// Stand-in for the BackupChain Monitor (BackupChain.exe), the installed version that an
// update replaces and starts again: it runs until it is ended.
namespace BackupChain
{
    static class Program
    {
        static void Main()
        {
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }
    }
}
