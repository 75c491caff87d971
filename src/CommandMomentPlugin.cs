/*
 * Connects the toast to Rhino's command events. On load the toast controller is initialized and
 * the tracker's handlers are subscribed to command begin and end, and shutdown undoes these steps
 * in reverse order.
 */
using Rhino.Commands;
using Rhino.PlugIns;

namespace CommandMoment
{
    public sealed class CommandMomentPlugin : PlugIn
    {
        public static CommandMomentPlugin Instance { get; private set; }

        public CommandMomentPlugin()
        {
            // The toast reads and writes its settings through Instance. Instance is null before
            // construction and after shutdown, so those settings calls then do nothing.
            Instance = this;
        }

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            CommandToastController.Initialize();
            Command.BeginCommand += CommandTracker.OnBeginCommand;
            Command.EndCommand += CommandTracker.OnEndCommand;
            return LoadReturnCode.Success;
        }

        protected override void OnShutdown()
        {
            Command.BeginCommand -= CommandTracker.OnBeginCommand;
            Command.EndCommand -= CommandTracker.OnEndCommand;
            CommandTracker.Reset();
            CommandToastController.Shutdown();
            Instance = null;
            base.OnShutdown();
        }
    }
}
