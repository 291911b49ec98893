/*
 * Holds an API token, set at construction and readable within the assembly.
 */
namespace PluralRichPresence.Api
{
    public class ApiType
    {
        internal String token;

        public ApiType(string token)
        {
            this.token = token;
        }
    }
}
