/*
 * Holds install choices: four content toggles that default to on, Claude off by default, prompt
 * mode "open", and an API token that starts as null.
 */
namespace OnlineProfileManager
{
    public sealed class InstallOptions
    {
        public string PromptMode { get; set; } = "open";
        public bool Agents { get; set; } = true;
        public bool Config { get; set; } = true;
        public bool Prompts { get; set; } = true;
        public bool Skills { get; set; } = true;
        public bool Claude { get; set; }
        public string ApiToken { get; set; }
    }
}
