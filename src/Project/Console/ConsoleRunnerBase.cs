/*
 * Base for a tool whose whole job runs in one Run call.
 */
namespace Gardavex.Project.Console
{
    public abstract class ConsoleRunnerBase
    {
        public abstract void Run();
    }
}
