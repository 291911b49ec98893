/*
 * Talks to an HTTP JSON API. The instance methods build an endpoint path and pass it to get, which
 * adds the configured host, sends the request with the shared token-bearing client and returns the
 * parsed body as dynamic JSON. GetSystemId, GetCurrentFronters and GetMembers then read fields
 * from that JSON and turn array entries into Fronter and Member objects. Download and UploadImage
 * are static and use plainClient, so they carry the User-Agent but no Authorization header. Both
 * static clients get their headers only in the constructor, so a request made before any instance
 * exists goes out without them.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using PluralRichPresence.Api;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static PluralRichPresence.Logger;
using System.Drawing.Imaging;

namespace PluralRichPresence.SimplyPlural;

public class Rest : ApiType {
    private const string DEFAULT_HOST = "https://api.apparyllis.com";
    private const string USER_AGENT = "Plural Rich Presence/1.0;";

    /// <summary>
    /// One client is shared by all instances, so headers added in the constructor apply to every
    /// API request from this class.
    /// </summary>
    private static HttpClient client = new HttpClient();

    /// <summary>
    /// Download and UploadImage reach hosts other than the API, so they use a client that gets the
    /// same User-Agent but not the token.
    /// </summary>
    private static HttpClient plainClient = new HttpClient();

    /// <summary>
    /// The token is sent as the raw Authorization value, with no scheme prefix.
    /// </summary>
    public Rest(string token) : base(token) {
        client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", USER_AGENT);
        plainClient.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", USER_AGENT);
        client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", token);
    }

    private async Task<dynamic> get(string apiEndpoint){
        // A SIMPLY_PLURAL_API_URI config entry replaces the default host. The endpoint is appended
        // unchanged, so it must start with a slash.
        string uri = Config.GetEntry("SIMPLY_PLURAL_API_URI", DEFAULT_HOST) + apiEndpoint;
        HttpResponseMessage response = await client.GetAsync(uri);

        // Throws on any non-success status, so callers never parse an error body as data.
        response.EnsureSuccessStatusCode();
        byte[] result = await response.Content.ReadAsByteArrayAsync();

        var body = Encoding.UTF8.GetString(result);

        Debug($"HTTP: {body}");
        var json = JsonConvert.DeserializeObject(body);
        // A body that parses to null, such as the literal null, becomes an empty JObject, so
        // callers get an object instead of null.
        return json ?? new JObject();
    }

    public static async Task<byte[]> Download(string url){
        HttpResponseMessage response = await plainClient.GetAsync(url);

        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync();
    }

    public static async Task<string> UploadImage(string url, byte[] data){
        MultipartFormDataContent content = new MultipartFormDataContent();
        ByteArrayContent imageContent = new ByteArrayContent(data);
        imageContent.Headers.ContentType = MediaTypeHeaderValue.Parse("image/png");
        // Sent as form field image with file name image.png and type image/png, whatever format
        // the bytes are in.
        content.Add(imageContent, "image", "image.png");

        HttpResponseMessage response = await plainClient.PostAsync(url, content);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync();
    }

    public async Task<string> GetSystemId(){
        var json = await get("/v1/me");
        return json.id;
    }

    public async Task<Fronter[]> GetCurrentFronters() {
        var json = await get("/v1/fronters");
    
        List<Fronter> fronters = new List<Fronter>();
        for(int i = 0; i < json.Count; i++){
            // Entries whose exists flag is false are skipped. For example, three entries with one
            // false yield two Fronters.
            if ((bool)json[i].exists) {
                var id = Convert.ToString(json[i].content.member);
                var timestamp = (ulong)json[i].content.startTime;
                fronters.Add(new Fronter(id, timestamp));
            }
        }
    
        return fronters.ToArray();
    }

    public async Task<Member[]> GetMembers(string systemId){
        var json = await get($"/v1/members/{systemId}");

        List<Member> members = new List<Member>();
        for (int i = 0; i < json.Count; i++) {
            if ((bool)json[i].exists) {
                var id = Convert.ToString(json[i].id);
                var uid = Convert.ToString(json[i].content.uid);
                var name = Convert.ToString(json[i].content.name);
                var pronouns = Convert.ToString(json[i].content.pronouns);
                var avatar_url = Convert.ToString(json[i].content.avatarUrl);
                var avatar_uuid = Convert.ToString(json[i].content.avatarUuid);

                // The argument order differs from the read order above: uid comes first and the
                // entry's own id is fourth.
                members.Add(new Member(uid, name, pronouns, id, avatar_uuid, avatar_url));
            }
        }

        return members.ToArray();
    }
}
