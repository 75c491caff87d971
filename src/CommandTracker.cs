using Rhino.Commands;

namespace CommandMoment
{
    /// <summary>
    /// Keeps the commands that have begun and not yet ended, innermost last, so that when a command
    /// run inside another ends, the card goes back to the one beneath it.
    /// </summary>
    internal static class CommandTracker
    {
        private static readonly System.Collections.Generic.List<CommandMomentState> _running = new System.Collections.Generic.List<CommandMomentState>();

        internal static void OnBeginCommand(object sender, CommandEventArgs e)
        {
            var state = new CommandMomentState(e);
            _running.Add(state);
            CommandToastController.Publish(state);
        }

        /// <summary>
        /// Publishes the command still running beneath the one that ended, or null to hide the card
        /// when none is left.
        /// </summary>
        internal static void OnEndCommand(object sender, CommandEventArgs e)
        {
            var index = _running.FindLastIndex(state => state.CommandId == e.CommandId);
            if (index >= 0)
            {
                _running.RemoveAt(index);
            }
            CommandToastController.Publish(_running.Count > 0 ? _running[_running.Count - 1] : null);
        }

        internal static void Reset()
        {
            _running.Clear();
        }
    }
}
