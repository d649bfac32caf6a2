/*
 * Shared xUnit fixture. It starts StubService on a loopback port with a known admin password,
 * builds the site with its IP setting pointed at that service, and offers helpers that sign in,
 * post forms and scrape ids out of the HTML pages. SiteCollection makes every test class in the
 * site collection share one instance, so records made by one test stay visible to the others.
 */
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc.Testing;
using Stubs;
using Xunit;

namespace backstage.Tests
{
    // The real site over src/Program.cs, pointed by IP at the stub service on a free loopback port.
    public class Site : IAsyncLifetime
    {
        public const string AdminPassword = "test-pass";
        private WebApplication _stub = null!;
        private WebApplicationFactory<Program> _factory = null!;

        public async Task InitializeAsync()
        {
            // Port 0 lets the OS choose a free port. Urls.First() gives the real bound address
            // only after StartAsync, which is why the factory is built after it.
            _stub = StubService.Create(new[] { "--urls", "http://127.0.0.1:0", "--AdminPassword", AdminPassword });
            await _stub.StartAsync();
            _factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b.UseSetting("IP", _stub.Urls.First()));
        }

        public async Task DisposeAsync()
        {
            await _factory.DisposeAsync();
            await _stub.DisposeAsync();
        }

        public HttpClient Client() => _factory.CreateClient();

        /// <summary>
        /// A t followed by eight hex characters of a new GUID, e.g. t3f9a0c12, so names stay unique
        /// across tests that share the store.
        /// </summary>
        public static string NewName() => "t" + Guid.NewGuid().ToString("N")[..8];

        // The page's text with Razor's character references decoded.
        public static async Task<string> Text(HttpResponseMessage response) => WebUtility.HtmlDecode(await response.Content.ReadAsStringAsync());

        public static Task<HttpResponseMessage> Post(HttpClient client, string url, params (string, string)[] fields) =>
            client.PostAsync(url, new FormUrlEncodedContent(fields.Select(f => KeyValuePair.Create(f.Item1, f.Item2))));

        public static async Task<HttpResponseMessage> SignIn(HttpClient client, string username, string password)
        {
            var page = await client.GetStringAsync("/User/Login");
            // The hidden antiforgery value goes back with the credentials; if the pattern finds no
            // match, an empty string is posted instead.
            var token = Regex.Match(page, "__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
            return await Post(client, "/User/Login", ("username", username), ("pwd", password), ("__RequestVerificationToken", token));
        }

        public async Task<HttpClient> Admin()
        {
            var client = Client();
            await SignIn(client, "theone", AdminPassword);
            return client;
        }

        // The id in the first cell of the table row whose second cell is name.
        public static int Id(string page, string name) => int.Parse(Regex.Match(page, @"<td>(\d+)</td>\s*<td>" + name + "</td>").Groups[1].Value);

        public static async Task<int> CreateUser(HttpClient admin, string username, string password = "pw")
        {
            await Post(admin, "/User/CreateUser", ("username", username), ("name", username), ("password", password), ("email", username + "@example.com"));
            // The id is read back from the user list; if creation failed, Id finds no row, Value
            // is empty, and int.Parse throws a FormatException.
            return Id(await admin.GetStringAsync("/User/ListUsers"), username);
        }

        public static async Task<int> CreateDepartment(HttpClient admin, string name)
        {
            await Post(admin, "/User/CreateDepartment", ("name", name), ("phone", "0212345678"));
            return Id(await admin.GetStringAsync("/User/ListDepartments"), name);
        }
    }

    [CollectionDefinition("site")]
    public class SiteCollection : ICollectionFixture<Site>
    {
    }
}
