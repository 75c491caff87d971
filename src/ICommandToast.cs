namespace CommandMoment
{
    /// <summary>
    /// The card that CommandToastController shows and hides; the controller also disposes it
    /// through this at shutdown.
    /// </summary>
    internal interface ICommandToast : System.IDisposable
    {
        void ShowCommand(CommandMomentState state);

        void HideAnimated();
    }
}
