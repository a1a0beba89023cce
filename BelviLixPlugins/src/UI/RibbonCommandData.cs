namespace BelviLix.Plugins.UI
{
    /// <summary>
    /// A ribbon button: its text and the command it sends.
    /// </summary>
    public class RibbonCommandData
    {
        public RibbonCommandData(string text, string command)
        {
            Text = text;
            Command = command;
        }

        public string Text { get; private set; }

        public string Command { get; private set; }
    }
}
