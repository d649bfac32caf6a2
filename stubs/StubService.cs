// Stand-in for the remote service that backstage calls through ICallApi (users, admins,
// departments and token vaults). It is not that service: it keeps everything in memory, takes
// the same form-encoded POSTs, and answers the JSON that the site's controllers read.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Stubs
{
    public static class StubService
    {
        public static void Main(string[] args) => Create(args).Run();

        public static WebApplication Create(string[] args)
        {
            var app = WebApplication.CreateBuilder(args).Build();
            var store = new Store(app.Configuration["AdminPassword"]);
            app.MapPost("/{**path}", async (HttpContext context, string? path) =>
            {
                var form = await context.Request.ReadFormAsync();
                lock (store)
                {
                    return Results.Json(store.Handle("/" + path, form));
                }
            });
            return app;
        }
    }

    public class Store
    {
        class Account { public int uid; public string name = "", username = "", password = "", email = "", phone = ""; public int enabled = 1; }
        class Merchant { public int merchant_id; public string name = "", phone = ""; public HashSet<int> users = new(); }
        class FieldUser { public int uid; public List<int> masks = new(); }
        class Mask { public int id, type; public string name = "", setting = ""; }
        class Field { public int id; public string key_name = "", name = "", format_exp = ""; public List<FieldUser> users = new(); public List<Mask> masks = new(); }
        class Vault { public int vault_id, merchant_id, enabled = 1; public string name = "", desc = "", type = "", created = ""; public HashSet<int> access = new(); public List<Field> fields = new(); }

        readonly Dictionary<int, Account> users = new();
        readonly Dictionary<int, int> admins = new(); // uid -> enabled
        readonly Dictionary<string, int> tokens = new(); // token -> uid
        readonly Dictionary<int, Merchant> merchants = new();
        readonly Dictionary<int, Vault> vaults = new();
        int lastUid = 1, lastMerchant, lastVault, lastField, lastMask;

        public Store(string? adminPassword)
        {
            users[1] = new Account { uid = 1, name = "theone", username = "theone", password = adminPassword ?? "" };
            admins[1] = 1;
        }

        static JsonObject Ok(JsonObject? reply = null) { reply ??= new JsonObject(); reply["r"] = 0; return reply; }
        static JsonObject Fail(string m, int r = 1) => new JsonObject { ["r"] = r, ["m"] = m };
        static JsonArray Arr(IEnumerable<JsonNode> items) => new JsonArray(items.ToArray());
        static int Int(object? value) => int.TryParse(value?.ToString(), out int i) ? i : 0;
        static string Str(JsonNode? node) => node?.ToString() ?? "";

        static JsonObject UserJson(Account u) => new JsonObject { ["uid"] = u.uid, ["name"] = u.name, ["username"] = u.username, ["email"] = u.email, ["phone"] = u.phone, ["enabled"] = u.enabled };
        static JsonObject MerchantJson(Merchant m) => new JsonObject { ["merchant_id"] = m.merchant_id, ["name"] = m.name, ["phone"] = m.phone };
        static JsonObject VaultJson(Vault v) => new JsonObject
        {
            ["vault_id"] = v.vault_id, ["merchant_id"] = v.merchant_id, ["name"] = v.name, ["desc"] = v.desc, ["type"] = v.type,
            ["created"] = v.created, ["enabled"] = v.enabled, ["tokenCount"] = 0, ["userCount"] = v.access.Count
        };

        public JsonObject Handle(string path, IFormCollection form)
        {
            string F(string key) => form[key].ToString();
            if (path == "/") return Login(F("username"), F("pwd"), F("reqPermFlag[0]"));
            if (path.StartsWith("/v2/vault")) return VaultCall(path, F("Merchant_id"), F("id"), F("info"), F("data"));
            if (!tokens.TryGetValue(F("token"), out int holder)) return Fail("token invalid", 65537);
            JsonNode? data = F("data") == "" ? null : JsonNode.Parse(F("data"));
            switch (path)
            {
                case "/admin/list":
                    var entries = admins.Select(a => new JsonObject { ["uid"] = a.Key, ["username"] = users[a.Key].username, ["name"] = users[a.Key].name, ["enabled"] = a.Value });
                    return Ok(new JsonObject { ["userCount"] = admins.Count, ["users"] = Arr(entries) });
                case "/admin/add":
                    foreach (var item in JsonNode.Parse(F("user"))!.AsArray())
                    {
                        int uid = Int(item?["uid"]);
                        if (!users.ContainsKey(uid) || admins.ContainsKey(uid)) return Fail("uid " + uid + " unknown or already an admin");
                        admins[uid] = Int(item?["enabled"]);
                    }
                    return Ok();
                case "/admin/mod":
                    if (!admins.ContainsKey(Int(data?["uid"]))) return Fail("admin not found");
                    admins[Int(data?["uid"])] = Int(data?["enabled"]);
                    return Ok();
                case "/admin/changepassword":
                    if (F("newpwd") == "") return Fail("new password is empty");
                    users[holder].password = F("newpwd");
                    return Ok();
                case "/user/list":
                    return Ok(new JsonObject { ["userCount"] = users.Count, ["users"] = Arr(users.Values.Select(UserJson)) });
                case "/user/get":
                    if (!users.TryGetValue(Int(F("uid")), out var found)) return Fail("user not found");
                    var user = UserJson(found);
                    user.Remove("email");
                    user.Remove("phone");
                    return Ok(new JsonObject { ["user"] = user, ["email"] = found.email });
                case "/user/add":
                    if (Str(data?["username"]) == "" || Str(data?["password"]) == "") return Fail("username and password are required");
                    if (users.Values.Any(u => u.username == Str(data?["username"]))) return Fail("username " + Str(data?["username"]) + " already exists");
                    // A new account starts enabled; /user/mod switches it off.
                    users[++lastUid] = new Account { uid = lastUid, username = Str(data?["username"]), name = Str(data?["name"]), password = Str(data?["password"]), email = Str(data?["email"]) };
                    return Ok(new JsonObject { ["uid"] = lastUid });
                case "/user/mod":
                    if (!users.TryGetValue(Int(data?["uid"]), out var account)) return Fail("user not found");
                    if (data?["name"] != null) account.name = Str(data["name"]);
                    if (data?["username"] != null) account.username = Str(data["username"]);
                    if (data?["email"] != null) account.email = Str(data["email"]);
                    if (data?["enabled"] != null) account.enabled = Int(data["enabled"]);
                    return Ok();
                case "/user/changepassword":
                    if (users[holder].password != F("oldpwd")) return Fail("old password is wrong");
                    users[holder].password = F("newpwd");
                    return Ok();
                case "/merchant/list":
                    return Ok(new JsonObject { ["count"] = merchants.Count, ["merchants"] = Arr(merchants.Values.Select(MerchantJson)) });
                case "/merchant/get":
                    if (!merchants.TryGetValue(Int(F("merchant_id")), out var merchant)) return Fail("merchant not found");
                    return Ok(new JsonObject { ["merchant"] = MerchantJson(merchant) });
                case "/merchant/add":
                    if (Str(data?["name"]) == "") return Fail("name is required");
                    merchants[++lastMerchant] = new Merchant { merchant_id = lastMerchant, name = Str(data?["name"]), phone = Str(data?["phone"]) };
                    return Ok(new JsonObject { ["merchant_id"] = lastMerchant });
                case "/merchant/adduser":
                    foreach (var item in data!.AsArray())
                    {
                        if (!users.ContainsKey(Int(item?["id"])) || !merchants.TryGetValue(Int(item?["department"]), out var department)) return Fail("user or merchant not found");
                        department.users.Add(Int(item?["id"]));
                    }
                    return Ok();
                case "/merchant/vault/access":
                    if (!vaults.TryGetValue(Int(F("vault_id")), out var accessed) || !users.ContainsKey(Int(F("user_id")))) return Fail("vault or user not found");
                    accessed.access.Add(Int(F("user_id")));
                    return Ok();
                case "/tsp/merchant/vault/add":
                    if (!merchants.ContainsKey(Int(data?["merchant_id"])) || Str(data?["name"]) == "") return Fail("merchant not found or name is empty");
                    vaults[++lastVault] = new Vault
                    {
                        vault_id = lastVault, merchant_id = Int(data?["merchant_id"]), name = Str(data?["name"]), desc = Str(data?["desc"]),
                        type = Str(data?["type"]), created = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                    };
                    return Ok(new JsonObject { ["vault_id"] = lastVault });
            }
            return Fail("unknown call " + path);
        }

        JsonObject Login(string username, string pwd, string flag)
        {
            var user = users.Values.FirstOrDefault(u => u.username == username);
            if (user == null || user.password != pwd || user.enabled != 1) return Fail("wrong username or password");
            bool held = flag == "merchant-login" || (flag == "admin-login" && admins.TryGetValue(user.uid, out int enabled) && enabled == 1);
            if (!held) return Fail("permission " + flag + " not held", 65796);
            string token = Guid.NewGuid().ToString("N");
            tokens[token] = user.uid;
            return Ok(new JsonObject { ["token"] = token });
        }

        JsonObject VaultCall(string path, string merchantId, string id, string info, string data)
        {
            if (path == "/v2/vault/get" && id == "")
            {
                var list = vaults.Values.Where(v => v.merchant_id == Int(merchantId)).Select(VaultJson);
                return Ok(new JsonObject { ["info"] = Arr(list) });
            }
            if (!vaults.TryGetValue(Int(id), out var vault) || vault.merchant_id != Int(merchantId)) return Fail("vault not found");
            if (path == "/v2/vault/get")
            {
                if (info == "INFO") return Ok(new JsonObject { ["info"] = new JsonArray(VaultJson(vault)) });
                var fields = vault.fields.Select(f =>
                {
                    var field = new JsonObject { ["id"] = f.id, ["name"] = f.name };
                    if (info == "FIELDS") { field["key_name"] = f.key_name; field["format_exp"] = f.format_exp; }
                    if (info == "USERS") field["users"] = Arr(f.users.Select(u => new JsonObject { ["uid"] = u.uid, ["masks"] = Arr(u.masks.Select(m => (JsonNode)m)) }));
                    if (info == "MASKS") field["masks"] = Arr(f.masks.Select(m => new JsonObject { ["id"] = m.id, ["name"] = m.name, ["type"] = m.type, ["setting"] = m.setting }));
                    return field;
                });
                return Ok(new JsonObject { ["fields"] = Arr(fields) });
            }
            var items = JsonNode.Parse(data);
            var failInfo = new List<string>();
            if (info == "USERS")
            {
                var field = vault.fields.FirstOrDefault(f => f.id == Int(items?["fid"]));
                int uid = Int(items?["uid"]);
                if (field == null || !users.ContainsKey(uid) || field.users.Any(u => u.uid == uid)) return Fail("field or user not found, or the user is on the field already");
                field.users.Add(new FieldUser { uid = uid, masks = { Int(items?["mask"]) } });
            }
            else foreach (var item in items!.AsArray())
            {
                if (info == "FIELDS")
                {
                    if (vault.fields.Any(f => f.key_name == Str(item?["key_name"]))) { failInfo.Add("key_name " + Str(item?["key_name"]) + " already exists"); continue; }
                    vault.fields.Add(new Field { id = ++lastField, key_name = Str(item?["key_name"]), name = Str(item?["name"]), format_exp = Str(item?["format_exp"]) });
                }
                else if (Str(item?["act"]) == "ADD")
                {
                    var field = vault.fields.FirstOrDefault(f => f.id == Int(item?["field_id"]));
                    if (field == null) { failInfo.Add("field_id " + Str(item?["field_id"]) + " not found"); continue; }
                    field.masks.Add(new Mask { id = ++lastMask, name = Str(item?["name"]), type = Int(item?["type"]), setting = Str(item?["setting"]) });
                }
                else
                {
                    var mask = vault.fields.SelectMany(f => f.masks).FirstOrDefault(m => m.id == Int(item?["id"]));
                    if (mask == null) { failInfo.Add("mask id " + Str(item?["id"]) + " not found"); continue; }
                    if (Str(item?["act"]) == "DEL") { vault.fields.ForEach(f => f.masks.Remove(mask)); continue; }
                    mask.name = Str(item?["name"]);
                    mask.type = Int(item?["type"]);
                    mask.setting = Str(item?["setting"]);
                }
            }
            var reply = Ok();
            if (failInfo.Count > 0) reply["failInfo"] = Arr(failInfo.Select(f => (JsonNode)f));
            return reply;
        }
    }
}
