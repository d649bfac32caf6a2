/*
 * Sign-in tests that drive the site through the shared Site fixture and read the role that the
 * home page prints. They check which role a login yields depending on the admin entry, that the
 * service's failure message reaches the login page, and that logging out ends the cookie session.
 */
using Xunit;
using static backstage.Tests.Site;

namespace backstage.Tests
{
    [Collection("site")]
    public class SignInTests
    {
        private readonly Site _site;
        public SignInTests(Site site) => _site = site;

        [Fact]
        public async Task LoginPageAnswersTheFormWithItsAntiforgeryToken()
        {
            var page = await _site.Client().GetStringAsync("/User/Login");
            Assert.Contains("action=\"/User/Login\"", page);
            Assert.Contains("name=\"__RequestVerificationToken\"", page);
        }

        [Fact]
        public async Task TheoneLandsOnHomeAsAdmin()
        {
            var response = await SignIn(_site.Client(), "theone", AdminPassword);
            Assert.Equal("/", response.RequestMessage!.RequestUri!.AbsolutePath);
            Assert.Contains("<p id=\"role\">Admin</p>", await Text(response));
        }

        [Fact]
        public async Task TheoneWithItsAdminEntryDisabledIsSignedInAsMerchant()
        {
            var admin = await _site.Admin();
            // Posts isAdmin 0 for uid 1 so that theone's admin entry is disabled; StubService's
            // Login grants admin-login only for an enabled entry. The finally block restores the
            // entry, because every class in the site collection shares one Site and so one store.
            await Post(admin, "/User/AdminAddAjax", ("uid", "1"), ("isAdmin", "0"));
            try
            {
                Assert.Contains("<p id=\"role\">Merchant</p>", await Text(await SignIn(_site.Client(), "theone", AdminPassword)));
            }
            finally
            {
                await Post(admin, "/User/AdminAddAjax", ("uid", "1"), ("isAdmin", "1"));
            }
        }

        [Fact]
        public async Task UserWithoutAdminEntryIsSignedInAsMerchant()
        {
            // A fresh name keeps this account unique in the shared store, which refuses a username
            // that already exists.
            var name = NewName();
            await CreateUser(await _site.Admin(), name);
            var response = await SignIn(_site.Client(), name, "pw");
            Assert.Contains("<p id=\"role\">Merchant</p>", await Text(response));
        }

        [Fact]
        public async Task WrongPasswordShowsTheServiceMessage()
        {
            var response = await SignIn(_site.Client(), "theone", "wrong");
            Assert.Equal("/User/Login", response.RequestMessage!.RequestUri!.AbsolutePath);
            Assert.Contains("wrong username or password", await Text(response));
        }

        [Fact]
        public async Task LogoutEndsTheSession()
        {
            var client = await _site.Admin();
            // After logout the same client's cookie no longer signs it in, so the protected page
            // is expected to redirect to the login path.
            await client.GetAsync("/User/Logout");
            var response = await client.GetAsync("/User/ListUsers");
            Assert.Equal("/User/Login", response.RequestMessage!.RequestUri!.AbsolutePath);
        }
    }
}
