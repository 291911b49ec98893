/*
 * Lets callers publish the fronting SystemMember without depending on DiscordRpc.
 */
namespace PluralRichPresence.Discord
{
    public interface IDiscordActivitySetter
    {
        void SetFronter(SystemMember sysMember);
    }
}
