using System.Threading;

namespace scarecrow_process
{
    /// <summary>
    /// The decoy: copied under each configured name, it runs with no window until it is killed.
    /// </summary>
    static class scarecrow_process
    {
        static void Main()
        {
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
