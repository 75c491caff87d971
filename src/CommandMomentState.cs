using Rhino.Commands;

namespace CommandMoment
{
    /// <summary>
    /// What the card shows for one running command. It never changes once made, so a card can keep
    /// it while the command runs.
    /// </summary>
    internal sealed class CommandMomentState
    {
        internal CommandMomentState(CommandEventArgs e)
        {
            Name = e.CommandLocalName;
            CommandId = e.CommandId;
        }

        /// <summary>
        /// The name as the user sees it on the command line; its length sets the card's width.
        /// </summary>
        internal string Name { get; }

        /// <summary>
        /// The cards fetch the icon again only when this changes.
        /// </summary>
        internal System.Guid CommandId { get; }
    }
}
