/*
 * Shows the current fronting member as Discord Rich Presence through a DiscordRpcClient connected
 * in the constructor. SystemMember carries the name, pronouns, optional photo URL and optional
 * start time that SetFronter turns into one presence update.
 */
using DiscordRPC;
using DiscordRPC.Logging;
using PluralRichPresence.Avatar;
using Image = System.Drawing.Image;
using PluralRichPresence.Api;
using PluralRichPresence.Discord;
using System.Threading.Channels;

namespace PluralRichPresence.Discord
{
    public class DiscordRpc : IDiscordActivitySetter
    {
        const string DEFAULT_APPLICATION_ID = "YOUR_DISCORD_APPLICATION_ID";
        const string DEFAULT_ICON = "plural";

        private DiscordRpcClient client;

        public DiscordRpc()
        {
            // The application ID and icon name are read through Config with the constants passed
            // as defaults.
            client = new DiscordRpcClient(Config.GetEntry("DISCORD_APPLICATION_ID", DEFAULT_APPLICATION_ID));

            // Level None keeps the library's own console logging silent.
            client.Logger = new ConsoleLogger() { Level = DiscordRPC.Logging.LogLevel.None };

            client.OnReady += (sender, e) =>
            {

            };

            //Subscribe to an event
            client.OnPresenceUpdate += (sender, e) =>
            {

            };

            //Connect to the RPC
            client.Initialize();
        }

        public void SetFronter(SystemMember sysMember) {
            // Each call replaces the whole presence. The large image is the member's photo URL
            // when one is set, otherwise the configured icon, which is also the small image; a
            // member named N with pronouns she/her gets the hover text "N - she/her".
            client.SetPresence(new RichPresence()
            {
                Details = sysMember.Name,
                State = sysMember.Pronouns,
                Assets = new Assets()
                {
                    LargeImageKey = sysMember.ProfilePhotoUrl != null ? sysMember.ProfilePhotoUrl : Config.GetEntry("PLURAL_ICON_NAME", DEFAULT_ICON),
                    LargeImageText = sysMember.Name + " - " + sysMember.Pronouns,
                    SmallImageKey = Config.GetEntry("PLURAL_ICON_NAME", DEFAULT_ICON)
                },
                Timestamps = new Timestamps()
                {
                    StartUnixMilliseconds = sysMember.TimeStamp,
                },
            });
        }
    }

    public class SystemMember
    {
        public string Name;
        public string Pronouns;
        public string? ProfilePhotoUrl;
        public ulong? TimeStamp;

        public SystemMember(string name, string pronouns, string? profilePhotoUrl = null, ulong? timeStamp = null)
        {
            Name = name;
            Pronouns = pronouns;
            ProfilePhotoUrl = profilePhotoUrl;
            TimeStamp = timeStamp;
        }
    }
}
