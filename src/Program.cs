/*
 * Bridges a Simply Plural system to Discord presence. Main creates the Discord setter and asks for
 * the API token on the console when the config has none. It then builds the System, which loads
 * the members, and shows the current fronters once. Later changes arrive through the
 * FronterChanged event, and each one starts UpdateFronterStatus again. Main then blocks on a
 * handle that this file never sets, which keeps the process alive for those events.
 */
using Newtonsoft.Json;
using System.Threading.Tasks;
using PluralRichPresence.SimplyPlural;
using PluralRichPresence.Discord;

namespace PluralRichPresence
{
    class Program
    {
        /// <summary>
        /// Stays null when setup fails, and UpdateFronterStatus then does nothing.
        /// </summary>
        private static System? system;

        private static ManualResetEvent waitHandle = new ManualResetEvent(false);
        private static IDiscordActivitySetter? discordSetter = null;

        private const string KEY_SIMPLY_PLURAL_TOKEN = "SIMPLY_PLURAL_TOKEN";

        /// <summary>
        /// Merges the names of all fronters with a comma (used when plurality)
        /// </summary>
        /// <param name="fronters">The fronting members</param>
        /// <returns>A string with all names of the members in there</returns>
        public static string FmtFronterNames(Member[] fronters)
        {
            List<string> names = new List<string>();

            foreach(Member fronter in fronters)
            {
                names.Add(fronter.Name);
            }

            return String.Join(", ", names.ToArray());
        }

        /// <summary>
        /// Merges the pronouns of all fronting members
        /// </summary>
        public static string FmtFronterPronouns(Member[] fronters)
        {
            List<string> pronouns = new List<string>();

            foreach(Member fronter in fronters)
            {
                pronouns.Add(fronter.Pronouns);
            }

            return String.Join(", ", pronouns.ToArray());
        }

        /// <summary>
        /// Simply returns the first avatar url if it's not null (not even set yet).
        /// </summary>
        public static string FmtAvatar(Member[] fronters)
        {
            // First throws on an empty array; the only caller passes at least one fronter.
            string? url = fronters.First().AvatarURL; 
            if(url != null)
            {
                return url;
            }

            return string.Empty;
        }

        /// <summary>
        /// Fetches the fronters, then writes them to the console and, if a setter exists, to
        /// Discord. An empty list shows a placeholder member instead.
        /// </summary>
        public static async Task UpdateFronterStatus()
        {
            if(system == null)
            {
                return;
            }

            Member[] fronters = await system.GetCurrentFronterInfo();

            if(fronters.Length > 0)
            {
                // The leading carriage return overwrites the previous status on the same console
                // line.
                Console.Write("\r" + FmtFronterNames(fronters) + " is fronting!");

                if(discordSetter != null)
                {
                    // Names and pronouns are joined across all fronters, the avatar comes from the
                    // first one, and the start time is the latest: starts of 100 and 250 give 250.
                    discordSetter.SetFronter(
                        new SystemMember(
                            FmtFronterNames(fronters),
                            FmtFronterPronouns(fronters),
                            FmtAvatar(fronters),
                            fronters.OrderByDescending(o => o.FrontStartTime).First().FrontStartTime
                        )
                    );
                }
            } else
            {
                Console.Write("\r No one is fronting!");

                if (discordSetter != null)
                {
                    discordSetter.SetFronter(new SystemMember("No one is fronting.", "This doesn't make much sense?"));
                }
            }
        }

        public static async Task Main(string[] args)
        {
            Logger.Info("Connecting to Discord ...");
            discordSetter = new DiscordRpc();

            if (!Config.EntryExists(KEY_SIMPLY_PLURAL_TOKEN))
            {
                Console.Write("Enter Simply Plural API Key: ");

                // ReadLine returns null at end of input. The token then stays unset, and GetEntry
                // below yields an empty string.
                string? simplyPluralToken = Console.ReadLine();

                if (simplyPluralToken != null)
                {
                    Config.SetEntry(KEY_SIMPLY_PLURAL_TOKEN, simplyPluralToken);
                }
            }

            Logger.Info("Connecting to Simply Plural ...");

            try
            {
                system = new System(Config.GetEntry(KEY_SIMPLY_PLURAL_TOKEN));
                system.FronterChanged += onFronterChanged;

                await UpdateFronterStatus();
            }
            catch (HttpRequestException)
            {
                // A rejected token leaves system null, so the wait below still keeps the process
                // running, just with no updates.
                Logger.Error("Simply Plural API key is invalid!");
            }

            waitHandle.WaitOne();
        }

        private static void onFronterChanged(object? sender, EventArgs e)
        {
            // Not awaited, so an error from the update is reported when the task fails.
            UpdateFronterStatus().ContinueWith(task => Logger.Error(task.Exception!.GetBaseException().Message), TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
