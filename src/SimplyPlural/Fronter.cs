/*
 * Holds one current fronter as a member id plus the timestamp used as that member's front start.
 */
namespace PluralRichPresence.SimplyPlural
{
    public class Fronter
    {
        public string Id;
        public ulong Timestamp;

        public Fronter(string id, ulong timestamp)
        {
            this.Id = id;
            this.Timestamp = timestamp;
        }
    }
}
