using LanvaRix.CAD.Model;

namespace ObroNex.Handler
{
    /// <summary>
    /// One step of an operation's handler chain; a step hands on to Next only when its own part succeeds.
    /// </summary>
    public abstract class NestDataHandler
    {
        public NestDataHandler Next { get; set; }

        public abstract bool Execute(NestData nestData, out NestMessage nMessage);
    }
}
