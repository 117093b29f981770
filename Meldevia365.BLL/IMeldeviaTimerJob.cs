/*
 * Contract for a named job that the timer-job runner executes.
 */
namespace Meldevia365.BLL
{
    public interface IMeldeviaTimerJob
    {
        string Name { get; }
        void Execute();
    }
}
