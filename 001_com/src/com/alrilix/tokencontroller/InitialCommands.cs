/*
 * Immutable holder for startup command text, a configuration URL and a flag asking for PIN setup,
 * all fixed by the constructor.
 */
namespace com.alrilix.tokencontroller
{
    public class InitialCommands
    {
        public string Commands { get; private set; }
        public string ConfigUrl { get; private set; }
        public bool AskForPinSetup { get; private set; }

        public InitialCommands(string commands, string configUrl, bool askForPinSetup)
        {
            Commands = commands;
            ConfigUrl = configUrl;
            AskForPinSetup = askForPinSetup;
        }
    }
}
