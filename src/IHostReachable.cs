/*
 * Lets shared code ask the platform whether a host can be reached.
 */
namespace Theatre
{
    public interface IHostReachable
    {
        bool IsHostReachable();
    }
}
