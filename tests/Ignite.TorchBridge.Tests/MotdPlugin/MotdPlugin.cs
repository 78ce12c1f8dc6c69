using System.Collections.Generic;
using System.IO;
using Torch;
using Torch.API;
using Torch.Views;

namespace MotdPlugin
{
    /// <summary>A plugin with settings kept as most Torch plugins keep theirs: a Persistent file in the instance folder.</summary>
    public sealed class MotdPlugin : TorchPluginBase
    {
        private Persistent<MotdConfig> _config;

        public override void Init(ITorchBase torch)
        {
            base.Init(torch);
            // The settings file is Motd.cfg under StoragePath. The bridge tests read it back
            // through the config's Location.
            _config = Persistent<MotdConfig>.Load(Path.Combine(StoragePath, "Motd.cfg"));
        }
    }

    public enum Mood
    {
        Calm,
        Cheerful
    }

    public sealed class MotdConfig
    {
        /// <summary>
        /// GroupName puts Message under "Greeting"; properties without Display are expected under
        /// "Settings".
        /// </summary>
        [Display(Name = "Message of the day", Description = "Said to each player who joins.", GroupName = "Greeting")]
        public string Message { get; set; } = "Welcome";

        public bool Enabled { get; set; } = true;
        public int DelaySeconds { get; set; } = 5;
        /// <summary>
        /// The bridge accepts a differently cased name ("cheerful") and stores the member's own
        /// spelling.
        /// </summary>
        public Mood Mood { get; set; } = Mood.Calm;

        /// <summary>Not something a settings page can edit.</summary>
        public List<string> Rules { get; set; } = new List<string>();
    }
}
