/*
 * Wraps a Simply Plural account. A Rest client loads the system id and members, and a Socket
 * client signals front changes, which are raised again as FronterChanged. GetCurrentFronterInfo
 * asks Rest for the current fronters and maps each id onto the loaded Member objects.
 */
using PluralRichPresence.SimplyPlural;

namespace PluralRichPresence
{
    public class System
    {
        private string token;

        public Member[] Members;
        public string SystemId;

        private Socket sock;
        private Rest rest;

        public event EventHandler? FronterChanged;

        private ManualResetEvent waitHandle = new ManualResetEvent(false);

        /// <summary>
        /// The constructor blocks until setup has loaded the system id and members, so Members is
        /// filled before any lookup; an error from setup, such as a rejected token, is thrown here.
        /// </summary>
        public System(string simplyPluralToken)
        {
            token = simplyPluralToken;
            rest = new Rest(token);
            sock = new Socket(token);

            setup().GetAwaiter().GetResult();

            waitHandle.WaitOne();
        }

        public Member? LookupMember(string memberId)
        {
            // Searches linearly by id and returns null when no member matches.
            foreach (Member member in Members)
            {
                if (member.Id == memberId)
                {
                    return member;
                }
            }

            return null;
        }

        public async Task<Member[]> GetCurrentFronterInfo()
        {
            Fronter[] currentFronters = await rest.GetCurrentFronters();
            List<Member> currentMembers = new List<Member>();

            foreach (Fronter fronter in currentFronters)
            {
                Member? member = LookupMember(fronter.Id);

                // Fronters whose id is not in Members are dropped from the result.
                if (member != null)
                {
                    // The timestamp is written onto the shared Member instance, so arrays returned
                    // earlier see it too.
                    member.FrontStartTime = fronter.Timestamp;
                    currentMembers.Add(member);
                }
            }

            return currentMembers.ToArray();
        }

        private async Task setup()
        {
            // The id must come first because the member request needs it.
            SystemId = await rest.GetSystemId();
            Members = await rest.GetMembers(SystemId);

            // Subscribing only after members are loaded means no change is forwarded before
            // lookups can succeed.
            sock.FronterChanged += OnFronterChange;
            waitHandle.Set();
        }

        private void OnFronterChange(object? sender, EventArgs e)
        {
            if (FronterChanged != null)
            {
                FronterChanged.Invoke(sender, e);
            }
        }
    }
}
