/*
 * Tests of the token-vault pages, each building its own department, vault and field through the
 * site's forms so that records left by other tests don't matter. The helpers chain:
 * CreateDepartment gives a merchant id, CreateVault scrapes the new vault id from that
 * department's vault rows, and Field adds a field and returns the ids plus the query string the
 * list pages need. Assertions read the rendered HTML or the decoded text of the ajax replies.
 */
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using Xunit;
using static backstage.Tests.Site;

namespace backstage.Tests
{
    [Collection("site")]
    public class TokenVaultPagesTests
    {
        private readonly Site _site;
        public TokenVaultPagesTests(Site site) => _site = site;

        /// <summary>
        /// Posts the department id and returns that department's vault rows as decoded HTML text.
        /// </summary>
        private static async Task<string> VaultRows(HttpClient admin, int merchantId) =>
            await Text(await Post(admin, "/TokenVault/ListTokenVaultAjax", ("merchantId", merchantId.ToString())));

        private static async Task<int> CreateVault(HttpClient admin, int merchantId, string name)
        {
            await Post(admin, "/TokenVault/CreateTokenVault", ("name", name), ("merchant_id", merchantId.ToString()), ("desc", name + " desc"), ("type", "card"));
            // The id comes from the row whose link text is the vault name, e.g. data-vaultid="3"
            // >name<, so the spacing in this pattern has to match the rendered row exactly.
            return int.Parse(Regex.Match(await VaultRows(admin, merchantId), "data-vaultid=\"(\\d+)\" >" + name + "<").Groups[1].Value);
        }

        // A department with a vault and a field on it: (merchant_id, vault_id, field_id, the ListFields query).
        private static async Task<(int, int, int, string)> Field(HttpClient admin)
        {
            var merchantId = await CreateDepartment(admin, NewName());
            var vaultId = await CreateVault(admin, merchantId, NewName());
            var name = NewName();
            await Post(admin, "/TokenVault/CreateField", ("merchant_id", merchantId.ToString()), ("vault_id", vaultId.ToString()), ("name", name), ("format_exp", "\\d+"));
            // This query carries both ids and is reused by the ListFields, ListUsers and ListMasks
            // pages, which append field_id to it.
            var query = "?Merchant_id=" + merchantId + "&vault_id=" + vaultId;
            return (merchantId, vaultId, Id(await admin.GetStringAsync("/TokenVault/ListFields" + query), name), query);
        }

        /// <summary>
        /// Every mask post sends type 1, mask 4 and sizes 0 to 6 for the field's three ids, and
        /// more appends extra pairs such as mask_id.
        /// </summary>
        private static Task<HttpResponseMessage> PostMask(HttpClient admin, (int, int, int, string) field, string action, string name, params (string, string)[] more) =>
            Post(admin, "/TokenVault/" + action, new[] { ("merchant_id", field.Item1.ToString()), ("vault_id", field.Item2.ToString()),
                ("field_id", field.Item3.ToString()), ("name", name), ("type", "1"), ("mask", "4"), ("size_init", "0"), ("size_end", "6") }.Concat(more).ToArray());

        [Fact]
        public async Task ListTokenVaultAjaxAnswersARowForEachVault()
        {
            var admin = await _site.Admin();
            var merchantId = await CreateDepartment(admin, NewName());
            var first = await CreateVault(admin, merchantId, NewName());
            var second = await CreateVault(admin, merchantId, NewName());
            var rows = await VaultRows(admin, merchantId);
            // Exactly two rows are expected, since the department is new and only these two vaults
            // belong to it.
            Assert.Equal(2, Regex.Matches(rows, "class=\"tokenVaultRow\"").Count);
            Assert.Contains("data-vault_id=\"" + second + "\"", rows);
            // The list page is expected to preselect the department given in the query.
            Assert.Contains("<option value=\"" + merchantId + "\" selected=\"selected\">", await admin.GetStringAsync("/TokenVault/List?merchantId=" + merchantId));
        }

        [Fact]
        public async Task CreateTokenVaultWithoutNameOrDepartmentShowsTheErrors()
        {
            // With an empty name and merchant_id 0, the page is expected to show both the name and
            // the department message.
            var page = await Text(await Post(await _site.Admin(), "/TokenVault/CreateTokenVault", ("name", ""), ("merchant_id", "0")));
            Assert.Contains("名稱不能為空", page);
            Assert.Contains("部門不能為空", page);
        }

        [Fact]
        public async Task EditShowsTheVault()
        {
            var admin = await _site.Admin();
            var merchantId = await CreateDepartment(admin, NewName());
            var name = NewName();
            // The vault id goes in the path and the department in the query; the edit form should
            // show the stored desc and select that department.
            var page = await admin.GetStringAsync("/TokenVault/Edit/" + await CreateVault(admin, merchantId, name) + "?merchantid=" + merchantId);
            Assert.Contains("value=\"" + name + " desc\"", page);
            Assert.Contains("<option selected=\"selected\" value=\"" + merchantId + "\">", page);
        }

        [Fact]
        public async Task CreateFieldAddsAFieldAndShowsTheServiceRefusals()
        {
            var admin = await _site.Admin();
            var (merchantId, vaultId, fieldId, query) = await Field(admin);
            var page = await Text(await admin.GetAsync("/TokenVault/ListFields" + query));
            // Reads the field's generated name back from its row and posts it again, so
            // StubService's duplicate key_name refusal should reach the page; the post without a
            // name should then give the name message.
            var name = Regex.Match(page, "<td>" + fieldId + @"</td>\s*<td>(\w+)</td>").Groups[1].Value;
            var fields = new[] { ("merchant_id", merchantId.ToString()), ("vault_id", vaultId.ToString()), ("name", name) };
            Assert.Contains("key_name " + name + " already exists", await Text(await Post(admin, "/TokenVault/CreateField", fields)));
            Assert.Contains("名稱不能為空", await Text(await Post(admin, "/TokenVault/CreateField", fields[0], fields[1])));
        }

        [Fact]
        public async Task AddUsersPutsAUserOnAField()
        {
            var admin = await _site.Admin();
            var field = await Field(admin);
            var uid = await CreateUser(admin, NewName());
            await PostMask(admin, field, "CreateMask", "first");
            var body = new Dictionary<string, int> { ["Merchant_id"] = field.Item1, ["vault_id"] = field.Item2, ["field_id"] = field.Item3, ["user_id"] = uid };
            // A field_id of 99999 and, further on, a user_id of 99999 each get their own error
            // text; copying body keeps the valid dictionary unchanged for the post in between.
            Assert.Contains("field_id不存在", await Text(await admin.PostAsJsonAsync("/TokenVault/AddUsers", new Dictionary<string, int>(body) { ["field_id"] = 99999 })));
            Assert.Contains("加入Fields成功", await Text(await admin.PostAsJsonAsync("/TokenVault/AddUsers", body)));
            var page = await admin.GetStringAsync("/TokenVault/ListUsers" + field.Item4 + "&field_id=" + field.Item3);
            Assert.Matches("<td>" + uid + @"</td><td>\[1\]</td>", page);
            Assert.Contains("user_id不存在", await Text(await admin.PostAsJsonAsync("/TokenVault/AddUsers", new Dictionary<string, int>(body) { ["user_id"] = 99999 })));
        }

        [Fact]
        public async Task CreateMaskAddsAMaskThatListMasksShows()
        {
            var admin = await _site.Admin();
            var field = await Field(admin);
            Assert.Contains("Create success", await Text(await PostMask(admin, field, "CreateMask", "last4")));
            var page = await Text(await admin.GetAsync("/TokenVault/ListMasks" + field.Item4 + "&field_id=" + field.Item3));
            // The expected row holds the mask name, type 1 and a setting built from the posted
            // numbers 4, 0 and 6.
            Assert.Matches(@"<td>\d+</td><td>last4</td><td>1</td><td>{""up"":4,""min"":0,""max"":6}</td>", page);
            Assert.Contains("名稱不能為空", await Text(await PostMask(admin, field, "CreateMask", "")));
        }

        [Fact]
        public async Task EditMaskChangesAMasksName()
        {
            var admin = await _site.Admin();
            var field = await Field(admin);
            await PostMask(admin, field, "CreateMask", "before");
            var url = "/TokenVault/ListMasks" + field.Item4 + "&field_id=" + field.Item3;
            var maskId = Id(await admin.GetStringAsync(url), "before");
            // EditMask also answers Create success, and the mask has to keep its id while its name
            // changes from before to after.
            Assert.Contains("Create success", await Text(await PostMask(admin, field, "EditMask", "after", ("mask_id", maskId.ToString()))));
            Assert.Equal(maskId, Id(await admin.GetStringAsync(url), "after"));
        }

        [Fact]
        public async Task DeleteMaskRemovesTheMask()
        {
            var admin = await _site.Admin();
            var field = await Field(admin);
            await PostMask(admin, field, "CreateMask", "gone");
            var url = "/TokenVault/ListMasks" + field.Item4 + "&field_id=" + field.Item3;
            var maskId = Id(await admin.GetStringAsync(url), "gone");
            // DeleteMask also answers Create success; the list check afterwards confirms the name
            // is gone.
            Assert.Contains("Create success", await Text(await PostMask(admin, field, "DeleteMask", "gone", ("mask_id", maskId.ToString()))));
            Assert.DoesNotContain("<td>gone</td>", await admin.GetStringAsync(url));
        }
    }
}
