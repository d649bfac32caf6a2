/*
 * Integration tests for the user and department pages, driven over HTTP through a shared Site
 * fixture and the statically imported helpers (NewName, CreateUser, CreateDepartment, Post, Text,
 * SignIn). Most tests get an admin client, create a fresh user or department under a new name,
 * submit a form, then search the returned HTML for a message or a table row. Fresh names keep
 * tests apart on the shared site, while "theone" is assumed to be a username that already exists.
 */
using System.Text.RegularExpressions;
using Xunit;
using static backstage.Tests.Site;

namespace backstage.Tests
{
    /// <summary>
    /// Every test class in the "site" collection shares one Site instance, and xUnit runs those
    /// tests one after another rather than in parallel.
    /// </summary>
    [Collection("site")]
    public class UserPagesTests
    {
        private readonly Site _site;
        public UserPagesTests(Site site) => _site = site;

        /// <summary>
        /// Returns the first table row whose first cell is exactly the id, or an empty string,
        /// which makes Contains fail. Singleline lets .*? cross line breaks, and because it is lazy
        /// it stops at that row's first &lt;/tr&gt;. For id 7 it matches
        /// "&lt;tr&gt;\n&lt;td&gt;7&lt;/td&gt;…&lt;/tr&gt;" but not a row starting
        /// "&lt;td&gt;17&lt;/td&gt;".
        /// </summary>
        private static string Row(string page, int id) => Regex.Match(page, @"<tr>\s*<td>" + id + @"</td>.*?</tr>", RegexOptions.Singleline).Value;

        [Fact]
        public async Task ListShowsACreatedUser()
        {
            var admin = await _site.Admin();
            var name = NewName();
            var uid = await CreateUser(admin, name);
            // Expects the created user's e-mail to be the name followed by @example.com.
            Assert.Contains(name + "@example.com", Row(await admin.GetStringAsync("/User/ListUsers"), uid));
        }

        [Fact]
        public async Task EditingAUserSavesNameAndUsername()
        {
            var admin = await _site.Admin();
            var uid = await CreateUser(admin, NewName());
            // The edit form must carry the uid as a field value before the post is sent.
            Assert.Contains("value=\"" + uid + "\"", await admin.GetStringAsync("/User/GetUser/" + uid));
            var name = NewName();
            var page = await Text(await Post(admin, "/User/GetUser", ("uid", uid.ToString()), ("name", name), ("username", name + "x")));
            Assert.Contains("編輯成功", page);
            // The post returns the list page, so the new username is checked in this user's row.
            Assert.Contains("<td>" + name + "x</td>", Row(page, uid));
        }

        [Fact]
        public async Task EditingWithAnEmptyNameShowsTheErrorBesideIt()
        {
            var admin = await _site.Admin();
            var uid = await CreateUser(admin, NewName());
            // "theone" is expected to be taken, so one submission shows both the empty-name error
            // and the duplicate-username error.
            var page = await Text(await Post(admin, "/User/GetUser", ("uid", uid.ToString()), ("name", ""), ("username", "theone")));
            Assert.Contains("name必填", page);
            Assert.Contains("username重複", page);
        }

        [Fact]
        public async Task ChangingOwnPasswordSignsInWithTheNewOneOnly()
        {
            var name = NewName();
            // Other tests create users without a password and sign in with "pw"; this one sets
            // "old" explicitly.
            await CreateUser(await _site.Admin(), name, "old");
            var client = _site.Client();
            await SignIn(client, name, "old");
            Assert.Contains("name=\"newPassword\"", await client.GetStringAsync("/User/ChangePassword?username=" + name + "&returnUrl=/User/ListUsers"));
            var page = await Text(await Post(client, "/User/ChangePassword", ("username", name), ("password", "old"), ("newPassword", "new"), ("returnUrl", "/User/ListUsers")));
            Assert.Contains("更改密碼成功", page);
            // Each sign-in uses a new client, so no cookie from an earlier session can affect the
            // result.
            Assert.Contains("wrong username or password", await Text(await SignIn(_site.Client(), name, "old")));
            Assert.Contains("<p id=\"role\">Merchant</p>", await Text(await SignIn(_site.Client(), name, "new")));
        }

        [Fact]
        public async Task CreatingATakenUsernameShowsTheServiceMessage()
        {
            var page = await Text(await Post(await _site.Admin(), "/User/CreateUser", ("username", "theone"), ("name", "x"), ("password", "pw")));
            Assert.Contains("username theone already exists", page);
        }

        [Fact]
        public async Task GrantingAndRevokingAdminChangesTheListFlag()
        {
            var admin = await _site.Admin();
            var uid = await CreateUser(admin, NewName());
            // Setting the flag on, off, then on again checks both directions and that re-granting
            // works; 是 and 否 are the flag values shown in the list.
            foreach (var (isAdmin, shown) in new[] { ("1", "是"), ("0", "否"), ("1", "是") })
            {
                Assert.Contains("權限調整成功", await Text(await Post(admin, "/User/AdminAddAjax", ("uid", uid.ToString()), ("isAdmin", isAdmin))));
                Assert.Contains("<td>" + shown + "</td>", Row(await Text(await admin.GetAsync("/User/ListUsers")), uid));
            }
        }

        [Fact]
        public async Task DisablingAUserStopsTheirSignInAndEnablingLetsItAgain()
        {
            var admin = await _site.Admin();
            var name = NewName();
            var uid = await CreateUser(admin, name);
            // The ajax responses are not checked; the effect is observed only through sign-in.
            await Post(admin, "/User/UserEnableAjax", ("uid", uid.ToString()), ("enabled", "0"));
            Assert.Contains("wrong username or password", await Text(await SignIn(_site.Client(), name, "pw")));
            await Post(admin, "/User/UserEnableAjax", ("uid", uid.ToString()), ("enabled", "1"));
            Assert.Contains("<p id=\"role\">Merchant</p>", await Text(await SignIn(_site.Client(), name, "pw")));
        }

        [Fact]
        public async Task DepartmentsListShowsACreatedDepartment()
        {
            var admin = await _site.Admin();
            var name = NewName();
            var id = await CreateDepartment(admin, name);
            Assert.Contains("/User/GetDepartment/" + id, await admin.GetStringAsync("/User/ListDepartments"));
        }

        [Fact]
        public async Task GetDepartmentShowsIt()
        {
            var admin = await _site.Admin();
            var name = NewName();
            var page = await admin.GetStringAsync("/User/GetDepartment/" + await CreateDepartment(admin, name));
            Assert.Contains(name, page);
            // Expects the phone number that CreateDepartment submits.
            Assert.Contains("0212345678", page);
        }

        [Fact]
        public async Task CreateDepartmentWithAnEmptyNameShowsTheError()
        {
            var page = await Text(await Post(await _site.Admin(), "/User/CreateDepartment", ("name", ""), ("phone", "")));
            Assert.Contains("部門名稱不能為空", page);
        }

        [Fact]
        public async Task AMerchantIsRefusedCreateUser()
        {
            var name = NewName();
            await CreateUser(await _site.Admin(), name);
            var client = _site.Client();
            await SignIn(client, name, "pw");
            var response = await client.GetAsync("/User/CreateUser");
            // The check uses the final request URI, so it relies on the client following the
            // redirect that sends the merchant to the site root.
            Assert.Equal("/", response.RequestMessage!.RequestUri!.AbsolutePath);
        }
    }
}
