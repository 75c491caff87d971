using Rhino;
using Rhino.Commands;

namespace CommandMoment
{
    /// <summary>
    /// The plug-in's only command: it turns the card on and off, since the card starts off.
    /// </summary>
    public sealed class CommandMomentCommand : Command
    {
        public override string EnglishName => "CommandMoment";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            RhinoApp.WriteLine(CommandToastController.Toggle() ? "CommandMoment is on." : "CommandMoment is off.");
            return Result.Success;
        }
    }
}
