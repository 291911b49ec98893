/*
 * Describes a system member with display data and the time its current front began, and can fetch
 * the avatar bytes.
 */
namespace PluralRichPresence.SimplyPlural
{
    public class Member
    {
        public string Name;
        public string Pronouns;
        public string AvatarURL;
        public string Id;
        public string SystemId;

        public bool IsFronting
        {
            // Any assignment, true or false, resets FrontStartTime to 0.
            set
            {
                FrontStartTime = 0;
            }
        }

        public ulong? FrontStartTime;

        public byte[] DownloadAvatar()
        {
            if(AvatarURL != null)
            {
                // Result blocks the caller until the download finishes.
                return Rest.Download(AvatarURL).Result;
            }

            return null;
        }

        public Member(string systemId, string name, string pronouns, string id, string avatarUUID, string avatarURL)
        {
            Name = name;
            Pronouns = pronouns;

            // An explicit URL wins. Otherwise one is built from the system id and avatar UUID, and
            // with neither, AvatarURL stays null.
            if(avatarURL == "" || avatarURL == null)
            {
                if(avatarUUID != "" && avatarUUID != null)
                {
                    AvatarURL = "https://spaces.apparyllis.com/avatars/" + systemId + "/" + avatarUUID;
                }
            }
            else
            {
                AvatarURL = avatarURL;
            }

            Id = id;
            SystemId = systemId;
        }
    }
}
