/*
 * Serves the back-office pages for signing in, listing and editing users, merchants (shown here as
 * departments) and admin rights, by passing each request on to a remote service whose base address
 * comes from the "IP" configuration key. Each action builds a string dictionary of parameters,
 * awaits ICallApi.CallAPI, checks IsSuccess, and then deserializes result.Data into a response
 * model whose r field is treated as success when 0 and whose m field holds the service's message.
 * Login gets a token from the service and stores it in the sign-in cookie as a claim, together
 * with the username and a role. Each authorized action that calls the service reads that "token"
 * claim and sends it back. Results reach the next page through TempData IsSuccess and msg, or, for
 * the two Ajax actions, as a ResultModel body.
 */
using backstage.Helpers;
using backstage.Models;
using backstage.Models.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using System.Web;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using NLog;
using TokenVault_management.Models;

namespace backstage.Controllers
{
    /// <summary>
    /// Holds no per-request data in fields, so each action keeps its state in locals, TempData,
    /// ViewBag or the authentication cookie.
    /// </summary>
    public class UserController : Controller
    {
        //log
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly IHttpContextAccessor _httpContextAccessor;
        /// <summary>
        /// Supplies the service base address under "IP" and the cookie lifetime in minutes under
        /// "LoginExpireMinute".
        /// </summary>
        private readonly IConfiguration _config;
        /// <summary>
        /// Sends every outbound request; callers read result.Data only after result.IsSuccess is
        /// true.
        /// </summary>
        private readonly ICallApi _callApi;


        /// <summary>
        /// All three dependencies come from dependency injection and are assigned once here.
        /// </summary>
        public UserController(IConfiguration config, ICallApi callApi, IHttpContextAccessor httpContextAccessor)
        {
            _config = config;
            _callApi = callApi;
            _httpContextAccessor = httpContextAccessor;
        }

        /// <summary>
        /// Shows the empty sign-in form; the form posts to the overload below.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> Login()
        {
            return View();
        }

        /// <summary>
        /// Anti-forgery validation runs before this body. A successful sign-in always redirects to
        /// Home Index, whatever returnUrl holds.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Login(User user, string returnUrl)
        {

            // An invalid model returns the form with the posted values, so the user sees the
            // validation messages.
            if (!ModelState.IsValid) { return View(user); }
            UserLogin userLogin = new UserLogin();

            // The login call goes to the base address itself with no path appended, unlike every
            // other endpoint in this controller.
            string url = _config["IP"];
            // reqPermFlag[0] starts as admin-login; the retry branch below overwrites the same key
            // with merchant-login.
            Dictionary<string, string> parameters = new Dictionary<string, string>
            {
                { "username", user.username },{ "pwd", user.pwd }, { "reqPermFlag[0]", "admin-login" }
            };
            HttpMethod httpMethod = HttpMethod.Post;
            int maxTry = 2; //最大重試次數
            int currentTry = 0; //目前重試次數

            // Runs at most two passes. Pass one sends admin-login; an answer of r == 65796
            // switches the flag to merchant-login and pass two runs. A second 65796 raises
            // currentTry to 2, the loop ends, and the generic error at the bottom is shown. Any
            // other outcome returns from inside the loop.
            while (currentTry < maxTry)
            {
                // An exception from the call, from deserialization or from the role lookup ends
                // the action with status 500 and the exception text. Only the SignInAsync block
                // has its own catch, and nothing is retried.
                try
                {
                    ResultModel result = await _callApi.CallAPI(url, parameters, httpMethod);

                    // 呼叫API
                    if (result.IsSuccess)
                    {
                        // result.Data is turned back into text and parsed as UserLogin. r holds
                        // the service status and token holds the session token used by later
                        // calls.
                        userLogin = JsonConvert.DeserializeObject<UserLogin>(result.Data.ToString());
                        // Signing in needs both a zero status and a non-empty token. A zero status
                        // with an empty token falls through to the final else and shows m.
                        if (userLogin.r == 0 && !string.IsNullOrEmpty(userLogin.token))
                        {
                            string? role = "";
                            // Every account starts as Merchant and is raised to Admin only if the
                            // admin list holds it with enabled == 1.
                            {
                                // The admin-list lookup reuses url, httpMethod, parameters and
                                // result, which overwrites the login fields. Nothing below needs
                                // them, because every path inside this branch ends in the
                                // redirect.
                                url = _config["IP"] + "/admin/list";
                                httpMethod = HttpMethod.Post;
                                string[] types = { "admin" };
                                // types is wrapped in an object before serializing, so the field
                                // value is the JSON text {"types":["admin"]}.
                                var type = new
                                {
                                    types = types
                                };
                                role = "Merchant";
                                parameters = new Dictionary<string, string>
                                {
                                    { "token", userLogin.token }, { "types", JsonConvert.SerializeObject(type) }
                                };
                                // A failed admin-list call or a non-zero r keeps the Merchant role
                                // and does not stop the sign-in.
                                result = await _callApi.CallAPI(url, parameters, httpMethod);
                                UserResponse user_Response = new UserResponse();
                                if (result.IsSuccess)
                                {
                                    user_Response = JsonConvert.DeserializeObject<UserResponse>(result.Data.ToString());
                                    if (user_Response.r == 0)
                                    {
                                        // Compares against the posted username with exact,
                                        // case-sensitive string equality, and takes the first
                                        // match.
                                        User? matchUser = user_Response.Users.Where(u => u.username == user.username).FirstOrDefault();
                                        if (matchUser != null && matchUser.enabled == 1)
                                        {
                                            role = "Admin";
                                        }
                                    }
                                }
                            }
                            // Convert.ToInt32 turns a missing key into 0 and throws on non-numeric
                            // text; that exception reaches the outer catch and becomes a 500. For
                            // example, "30" gives a cookie that ends 30 minutes from now.
                            var expireMinute = Convert.ToInt32(_config["LoginExpireMinute"]);


                            // Later actions read the token claim with FindFirstValue("token").
                            // User.IsInRole("Admin") in ChangePassword checks the ClaimTypes.Role
                            // claim. The "Cookies" authentication type is what makes
                            // Identity.IsAuthenticated true.
                            var claimsIdentity = new ClaimsIdentity(
                                new[]
                                {
                                    new Claim("username", user.username),
                                    new Claim("token", userLogin.token),
                                    new Claim(ClaimTypes.Role, role)
                                },
                                "Cookies");

                            var principal = new ClaimsPrincipal(claimsIdentity);
                            // If sign-in fails, the error is only logged at Trace level and the
                            // redirect to Home still happens.
                            try
                            {
                                // IsPersistent keeps the cookie after the browser closes,
                                // AllowRefresh lets the handler renew it, and ExpiresUtc sets its
                                // end expireMinute minutes from now.
                                await HttpContext.SignInAsync(
                                "Cookies",
                                 principal,
                                 new AuthenticationProperties
                                 {
                                     AllowRefresh = true,
                                     IsPersistent = true,
                                     ExpiresUtc = DateTime.Now.AddMinutes(expireMinute)
                                 });
                            }
                            catch (Exception ex)
                            {
                                // The null-conditional operator means that when there is no inner
                                // exception, only the outer message is written.
                                logger.Trace(ex.Message + ex.InnerException?.Message);
                            }
                            return RedirectToAction("Index", "Home");
                        }

                        else if (userLogin.r == 65796)
                        {
                            // Counts this attempt and retries the same credentials under the
                            // merchant-login flag. url still holds the login address, because it
                            // is only reassigned in the success branch.
                            currentTry++;
                            parameters["reqPermFlag[0]"] = "merchant-login";
                            continue;
                        }
                        else
                        {
                            // Any other status, including r == 0 with an empty token, returns a
                            // login form that does not keep the posted fields.
                            TempData["IsSuccess"] = false;
                            TempData["msg"] = userLogin.m;
                            // The service's message text goes to TempData for display.
                            return View();
                        }
                    }
                    else { return BadRequest(result.Message); }

                }
                catch (Exception ex)
                {
                    // The exception message is added to the response body, and the status is
                    // always 500.
                    return StatusCode(500, "API 呼叫發生錯誤：" + ex.Message);
                }
            }
            // Reached only when both passes were answered with r == 65796.
            TempData["IsSuccess"] = false;
            TempData["msg"] = "發生錯誤";
            return View();
        }

        /// <summary>
        /// Builds the user page from two calls, first all users and then the admin list, and marks
        /// isAdmin on users who appear as enabled admins.
        /// </summary>
        [Authorize]
        [HttpGet]
        public async Task<IActionResult> ListUsers()
        {
            // Starts as a new response so the view still gets a model if the first call fails; its
            // lists and counts are whatever UserResponse's constructor gives.
            UserResponse UserResponse = new UserResponse();
            var token = User.FindFirstValue("token");

            string url = _config["IP"] + "/user/list";
            HttpMethod httpMethod = HttpMethod.Post;

            string[] types = { "all" };
            var type = new
            {
                types = types
            };
            Dictionary<string, string> parameters = new Dictionary<string, string>
            {
                { "token", token }, { "types", JsonConvert.SerializeObject(type) }, { "email", "1" }, { "phone", "1" }
            };
            ResultModel result = await _callApi.CallAPI(url, parameters, httpMethod);
            if (result.IsSuccess)
            {
                UserResponse = JsonConvert.DeserializeObject<UserResponse>(result.Data.ToString());

            }

            // The second call reuses the locals. type can be reassigned because the new anonymous
            // object has the same shape as the first.
            url = _config["IP"] + "/admin/list";
            httpMethod = HttpMethod.Post;
            types = new string[] { "admin" };
            type = new
            {
                types = types
            };
            parameters = new Dictionary<string, string>
            {
                { "token", token }, { "types", JsonConvert.SerializeObject(type) }, { "email", "1" }, { "phone", "1" }
            };
            result = await _callApi.CallAPI(url, parameters, httpMethod);
            UserResponse UserAdmin = new UserResponse();
            if (result.IsSuccess)
            {
                UserAdmin = JsonConvert.DeserializeObject<UserResponse>(result.Data.ToString());
            }
            // The marking runs only when the admin list came back with r == 0 and at least one
            // entry.
            if (UserAdmin.r == 0)
            {
                if (UserAdmin.userCount > 0)
                {
                    // For each admin the inner loop scans every user, so 3 admins and 50 users
                    // make 150 comparisons. isAdmin is only ever set to true, never cleared. uid 1
                    // is marked on every pass, so it is flagged whenever this block runs at all.
                    foreach (var admin in UserAdmin.Users)
                    {
                        foreach (var user in UserResponse.Users)
                        {
                            if (user.uid == 1) { user.isAdmin = true; }
                            if (admin.uid == user.uid && admin.enabled == 1) { user.isAdmin = true; }
                        }
                    }
                }

            }
            // Both counts come from each response's userCount field, not from counting the lists.
            ViewBag.adminCount = UserAdmin.userCount;
            ViewBag.userCount = UserResponse.userCount;
            return View(UserResponse);
        }
        /// <summary>
        /// Looks up one user by the uid from the route, trying the type parameter as merchant, then
        /// admin, then user, until a response carries a username.
        /// </summary>
        [Authorize]
        [HttpGet("/User/GetUser/{uid}")]
        public async Task<IActionResult> GetUser(int uid)
        {
            string url = _config["IP"] + "/user/get";
            HttpMethod httpMethod = HttpMethod.Post;
            string? token = User.FindFirstValue("token");
            var types = new[] { "merchant", "admin", "user" };
            var parameters = new Dictionary<string, string>
                {
                    { "token", token }, { "type", "merchant" }, {"uid", uid.ToString() }
                };
            // There are three types, so there are three passes at most.
            int maxRetries = types.Length;
            int currentRetry = 0;

            while (currentRetry < maxRetries)
            {

                // Recomputed on every pass from the type currently in parameters, so the next type
                // always follows the one just tried.
                int currentIndex = Array.IndexOf(types, parameters["type"]);
                // parameters is sent as it stands, so the first pass always asks with type
                // merchant.
                ResultModel result = await _callApi.CallAPI(url, parameters, httpMethod);

                if (result.IsSuccess)
                {
                    try
                    {
                        GetUserResponse user_Response = JsonConvert.DeserializeObject<GetUserResponse>(result.Data.ToString());
                        // When r == 0 but the username is empty, the attempt counts as failed
                        // and the next type is tried.
                        if (user_Response.r == 0)
                        {
                            // A zero status with an empty username means no match under this type,
                            // so the search moves on.
                            if (!String.IsNullOrEmpty(user_Response.user.username))
                            {
                                // The email arrives beside the user object and is copied into it,
                                // so the view gets one model.
                                if (user_Response.email != null)
                                {
                                    user_Response.user.email = user_Response.email;
                                }
                                // The uid from the route is written into the model, whatever the
                                // response held for it.
                                user_Response.user.uid = uid;
                                return View(user_Response.user);
                            }
                            currentRetry++;
                            // Math.Min keeps the index in range: after user (index 2) the type
                            // stays user. For example, merchant empty, then admin empty, then user
                            // empty makes currentRetry 3, and the loop ends.
                            parameters["type"] = types[Math.Min(currentIndex + 1, types.Length - 1)];
                        }
                        else
                        {
                            // A non-zero status stops the search at once, without trying the
                            // remaining types.
                            TempData["IsSuccess"] = false;
                            TempData["msg"] = "使用者不存在";
                            return RedirectToAction("ListUsers");
                        }
                    }
                    catch (Exception ex)
                    {
                        // A parse failure also moves on to the next type. At the last type the
                        // value stays the same and only the count rises.
                        currentRetry++;

                        if (currentIndex < types.Length - 1)
                        {
                            parameters["type"] = types[currentIndex + 1];
                        }
                    }
                }
                else
                {
                    // A failed call leaves parameters unchanged, so the next pass retries the same
                    // type. Three failed calls end the loop.
                    currentRetry++;
                }




            }
            // Reached after three passes without a username; the view gets no model.
            return View();
        }

        /// <summary>
        /// Admins get the form for the named user, found in the full user list. Any other signed-in
        /// user gets an empty form.
        /// </summary>
        [Authorize]
        [HttpGet]
        public async Task<IActionResult> ChangePassword(string username, string returnUrl)
        {
            // 檢查用戶是否已經通過身份驗證，並且是否具有 "管理員" 角色
            if (User.Identity.IsAuthenticated && User.IsInRole("Admin"))
            {
                string url = _config["IP"] + "/user/list";
                // Passed to the view so the form can carry the return address back.
                ViewBag.returnUrl = returnUrl;
                HttpMethod httpMethod = HttpMethod.Post;
                string? token = User.FindFirstValue("token");
                string[] types = { "all" };
                var type = new
                {
                    types = types
                };
                var parameters = new Dictionary<string, string>
                {
                    { "token", token }, { "types", JsonConvert.SerializeObject(type) }
                };
                // The call sends only the token and the type filter, without email or phone.
                ResultModel result = await _callApi.CallAPI(url, parameters, httpMethod);

                if (result.IsSuccess)
                {
                    try
                    {
                        UserResponse user_Response = JsonConvert.DeserializeObject<UserResponse>(result.Data.ToString());
                        if (user_Response.r == 0)
                        {
                            if (user_Response.userCount > 0)
                            {
                                // Exact, case-sensitive username match; if names repeat, the first
                                // user in the list wins.
                                User? matchUser = user_Response.Users.Where(u => u.username == username).FirstOrDefault();
                                if (matchUser == null)
                                {
                                    TempData["IsSuccess"] = false;
                                    TempData["msg"] = "使用者不存在";
                                    return RedirectToReturnUrl(returnUrl);
                                }
                                return View(matchUser);
                            }
                            else
                            {
                                TempData["IsSuccess"] = false;
                                TempData["msg"] = "使用者不存在";
                                return RedirectToReturnUrl(returnUrl);
                            }
                        }
                        else if (user_Response.r != 65537)
                        {
                            TempData["IsSuccess"] = false;
                            TempData["msg"] = "發生錯誤";
                            return RedirectToReturnUrl(returnUrl);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Parse failures put the exception text in msg and go back the same way as
                        // other errors.
                        TempData["IsSuccess"] = false;
                        TempData["msg"] = ex.Message;
                        return RedirectToReturnUrl(returnUrl);
                    }
                }
                TempData["IsSuccess"] = false;
                TempData["msg"] = "發生錯誤";
                return RedirectToReturnUrl(returnUrl);
            }
            else
            {
                // Non-admin users get the form with no model, but still with the return address.
                ViewBag.returnUrl = returnUrl;
                return View();
            }
        }

        /// <summary>
        /// Prefixes ~ so a returnUrl such as /Home/Index becomes ~/Home/Index, which Url.IsLocalUrl
        /// accepts and Redirect resolves against the application base. An absolute address becomes
        /// ~ followed by a scheme, fails the check, and goes to ListUsers instead.
        /// </summary>
        private IActionResult RedirectToReturnUrl(string returnUrl)
        {
            string target = "~" + returnUrl;
            if (Url.IsLocalUrl(target))
            {
                return Redirect(target);
            }
            return RedirectToAction("ListUsers");
        }

        /// <summary>
        /// The request carries only the token and newpwd; it names no username or uid from the
        /// posted model.
        /// </summary>
        [Authorize]
        [HttpPost]
        public async Task<IActionResult> ChangePassword(User user, string returnUrl)
        {

            string url = _config["IP"] + "/admin/changepassword";

            // An empty new password is not sent: the form comes back with the error beside it.
            if (string.IsNullOrEmpty(user.newPassword))
            {
                // The error is keyed to newPassword, so the view shows it beside that field.
                ModelState.AddModelError("newPassword", "密碼不能為空");
                return View(user);
            }
            HttpMethod httpMethod = HttpMethod.Post;
            string? token = User.FindFirstValue("token");
            var parameters = new Dictionary<string, string>
            {
                { "token", token },{ "newpwd", user.newPassword }
            };
            ResultModel result = await _callApi.CallAPI(url, parameters, httpMethod);

            // 呼叫API
            if (result.IsSuccess)
            {
                // The reply is parsed as UserAddResponse. m goes through
                // JsonConvert.SerializeObject, so it reaches TempData as JSON text, with a string
                // message in quotes.
                UserAddResponse user_Response = JsonConvert.DeserializeObject<UserAddResponse>(result.Data.ToString());
                if (user_Response.r == 0)
                {
                    TempData["IsSuccess"] = true;
                    TempData["msg"] = "更改密碼成功";
                    return RedirectToAction("ListUsers");
                }
                else
                {
                    TempData["IsSuccess"] = false;
                    TempData["msg"] = JsonConvert.SerializeObject(user_Response.m);
                    return View(user);
                }
            }
            // A failed call returns the form without the posted model.
            return View();
        }

        /// <summary>
        /// Only the AdminOnly policy guards this page; it makes no service call.
        /// </summary>
        [Authorize(Policy = "AdminOnly")]
        [HttpGet]
        public async Task<IActionResult> CreateUser()
        {
            return View();

        }

        [Authorize(Policy = "AdminOnly")]
        [HttpPost]
        public async Task<IActionResult> CreateUser(User user)
        {
            string url = _config["IP"] + "/user/add";

            if (string.IsNullOrEmpty(user.password))
            {
                ModelState.AddModelError("Password", "密碼不能為空");
            }
            HttpMethod httpMethod = HttpMethod.Post;
            string? token = User.FindFirstValue("token");
            // The bound User object is serialized whole into the data field with Newtonsoft's
            // default settings.
            var parameters = new Dictionary<string, string>
            {
                { "token", token }, { "data", JsonConvert.SerializeObject(user) }
            };
            ResultModel result = await _callApi.CallAPI(url, parameters, httpMethod);

            // 呼叫API
            if (result.IsSuccess)
            {
                // Same handling as ChangePassword: success goes to ListUsers, and a non-zero
                // status shows the serialized m with the posted values.
                UserAddResponse user_Response = JsonConvert.DeserializeObject<UserAddResponse>(result.Data.ToString());
                if (user_Response.r == 0)
                {
                    TempData["IsSuccess"] = true;
                    TempData["msg"] = "新增使用者成功";
                    return RedirectToAction("ListUsers");
                }
                else
                {
                    TempData["IsSuccess"] = false;
                    TempData["msg"] = JsonConvert.SerializeObject(user_Response.m);
                    return View(user);
                }
            }
            return View();
        }

        /// <summary>
        /// Edits a user's name and username after checking the full user list: the uid must exist,
        /// and neither value may belong to another uid. If a new password was given, a second call
        /// then changes it.
        /// </summary>
        [Authorize]
        [HttpPost]
        public async Task<IActionResult> GetUser(User user)
        {
            string? token = User.FindFirstValue("token");

            string url = _config["IP"] + "/user/list";
            HttpMethod httpMethod = HttpMethod.Post;

            string[] types = { "all" };
            var type = new
            {
                types = types
            };
            Dictionary<string, string> parameters = new Dictionary<string, string>
            {
                { "token", token }, { "types", JsonConvert.SerializeObject(type) }, { "email", "1" }, { "phone", "1" }
            };
            ResultModel result = await _callApi.CallAPI(url, parameters, httpMethod);

            if (result.IsSuccess)
            {
                UserResponse UserResponse = JsonConvert.DeserializeObject<UserResponse>(result.Data.ToString());
                // A list with no users, or a failed call, goes to the not-found message at the
                // bottom.
                if (UserResponse.userCount > 0)
                {
                    User? existUser = UserResponse.Users.Where(u => u.uid == user.uid).FirstOrDefault();
                    //如果get到了
                    if (existUser == null)
                    {
                        return RedirectToAction("ListUsers");
                    }
                    if (string.IsNullOrEmpty(user.name))
                    {
                        ModelState.AddModelError("name", "name必填");
                    }

                    // A clash needs a different uid. For example, uid 5 posting the name it
                    // already has passes, but a name already held by uid 7 is rejected. Only the
                    // first user with that name is checked.
                    User? sameNameUser = UserResponse.Users.Where(u => u.name == user.name).FirstOrDefault();
                    if (sameNameUser != null && sameNameUser.uid != user.uid)
                    {
                        ModelState.AddModelError("name", "name重複");
                    }

                    if (string.IsNullOrEmpty(user.username))
                    {
                        ModelState.AddModelError("username", "username必填");
                    }
                    var sameUsernameUser = UserResponse.Users.Where(u => u.username == user.username).FirstOrDefault();
                    if (sameUsernameUser != null && sameUsernameUser.uid != user.uid)
                    {
                        ModelState.AddModelError("username", "username重複");
                    }


                    // All field errors are collected before this single check, so the form shows
                    // every problem at once.
                    if (!ModelState.IsValid)
                    {
                        return View(user);
                    }
                    // Only name and username change on the listed record; every other field goes
                    // back to /user/mod as the list returned it.
                    existUser.name = user.name;
                    existUser.username = user.username;
                    url = _config["IP"] + "/user/mod";
                    parameters = new Dictionary<string, string>
                    {
                        { "token", token }, { "data", JsonConvert.SerializeObject(existUser) }
                    };
                    result = await _callApi.CallAPI(url, parameters, httpMethod);
                    // /user/mod counts as successful only when the call goes through with r == 0.
                    if (result.IsSuccess && JsonConvert.DeserializeObject<Response>(result.Data.ToString()).r == 0)
                    {
                        TempData["IsSuccess"] = true;
                        TempData["msg"] = "編輯成功";


                        // Runs only after the edit succeeded, so a password failure leaves the
                        // name change in place. The posted current password is sent as oldpwd.
                        if (!string.IsNullOrEmpty(user.newPassword))
                        {
                            existUser.password = user.newPassword;
                            url = _config["IP"] + "/user/changepassword";
                            parameters = new Dictionary<string, string>
                            {
                                { "token", token }, { "oldpwd", user.password }, { "newpwd", user.newPassword}
                            };
                            result = await _callApi.CallAPI(url, parameters, httpMethod);
                            // If this call itself fails, the success message above stays and the
                            // redirect still happens.
                            if (result.IsSuccess)
                            {
                                Response? user_Response = JsonConvert.DeserializeObject<Response>(result.Data.ToString());
                                if (user_Response.r == 0)
                                {
                                    TempData["IsSuccess"] = true;
                                    TempData["msg"] = "編輯成功";
                                }
                                else
                                {
                                    // The service's m is shown as it is, without serializing, and
                                    // the form comes back without a model.
                                    TempData["IsSuccess"] = false;
                                    TempData["msg"] = user_Response.m;
                                    return View();
                                }
                            }
                        }
                        return RedirectToAction("ListUsers");
                    }
                    // Reached when the /user/mod call fails or the service refuses the edit.
                    TempData["IsSuccess"] = false;
                    TempData["msg"] = "user_id不存在";
                    return View(existUser);

                }
            }
            // Reached when the list call fails or returns no users.
            TempData["IsSuccess"] = false;
            TempData["msg"] = "查無使用者";
            return RedirectToAction("ListUsers");
        }


        /// <summary>
        /// Lists merchants using only the token and renders them when r == 0.
        /// </summary>
        [Authorize]
        [HttpGet]
        public async Task<IActionResult> ListDepartments()
        {
            DepartmentsResponse? departmentsResponse = new DepartmentsResponse();
            string url = _config["IP"] + "/merchant/list";
            HttpMethod httpMethod = HttpMethod.Post;
            string? token = User.FindFirstValue("token");
            Dictionary<string, string> parameters = new Dictionary<string, string>()
            {
                {"token", token }
            };
            ResultModel result = await _callApi.CallAPI(url, parameters, httpMethod);
            if (result.IsSuccess)
            {
                departmentsResponse = JsonConvert.DeserializeObject<DepartmentsResponse>(result.Data.ToString());
                if (departmentsResponse.r == 0)
                {
                    return View(departmentsResponse);
                }
            }

            // Any failure returns the raw response text as a 200 body instead of a page.
            return Ok(result.Data.ToString());
        }

        [Authorize]
        [HttpGet("/User/GetDepartment/{id}")]
        public async Task<IActionResult> GetDepartment(int id)
        {
            // 拿出要編輯的部門
            string url = _config["IP"] + "/merchant/get";
            HttpMethod httpMethod = HttpMethod.Post;
            string? token = User.FindFirstValue("token");

            // The route id is sent as merchant_id.
            Dictionary<string, string> parameters = new Dictionary<string, string>
            {
                { "token", token }, {"merchant_id", id.ToString() }
            };
            ResultModel result = await _callApi.CallAPI(url, parameters, httpMethod);

            if (result.IsSuccess)
            {
                DepartmentsResponse? departmentsResponse = JsonConvert.DeserializeObject<DepartmentsResponse>(result.Data.ToString());
                // A non-zero status redirects to the user list with the same not-found message
                // GetUser uses.
                if (departmentsResponse.r == 0)
                {
                    return View(departmentsResponse.merchant);
                }
                else
                {
                    TempData["IsSuccess"] = false;
                    TempData["msg"] = "使用者不存在";
                    return RedirectToAction("ListUsers");
                }
            }

            // A failed call renders the edit view with no model.
            return View();
        }

        [Authorize(Policy = "AdminOnly")]
        [HttpGet]
        public async Task<IActionResult> CreateDepartment()
        {
            return View();
        }

        /// <summary>
        /// Sends the bound department as JSON to /merchant/add.
        /// </summary>
        [Authorize(Policy = "AdminOnly")]
        [HttpPost]
        public async Task<IActionResult> CreateDepartment(DepartmentForCreate department)
        {
            string url = _config["IP"] + "/merchant/add";
            if (string.IsNullOrEmpty(department.name))
            {
                ModelState.AddModelError("name", "部門名稱不能為空");
            }
            if (string.IsNullOrEmpty(department.phone))
            {
                // An empty phone becomes the text "null", so the JSON carries a quoted string, not
                // a JSON null.
                department.phone = "null";
            }
            HttpMethod httpMethod = HttpMethod.Post;
            string? token = User.FindFirstValue("token");
            var parameters = new Dictionary<string, string>
            {
                { "token", token }, { "data", JsonConvert.SerializeObject(department) }
            };
            ResultModel result = await _callApi.CallAPI(url, parameters, httpMethod);

            // 呼叫API
            if (result.IsSuccess)
            {
                // The reply is parsed with the same UserAddResponse model the user actions use;
                // success goes to ListDepartments.
                UserAddResponse user_Response = JsonConvert.DeserializeObject<UserAddResponse>(result.Data.ToString());
                if (user_Response.r == 0)
                {
                    TempData["IsSuccess"] = true;
                    TempData["msg"] = "新增部門成功";
                    return RedirectToAction("ListDepartments");
                }
                else
                {
                    TempData["IsSuccess"] = false;
                    TempData["msg"] = JsonConvert.SerializeObject(user_Response.m);
                    return View(department);
                }
            }
            return View();
        }
        /// <summary>
        /// Grants or toggles admin rights for a uid and answers with a ResultModel body instead of
        /// a view. It reads the admin list first. A uid not on the list is added only when isAdmin
        /// is 1; a uid already on it gets its enabled flag set to isAdmin through /admin/mod.
        /// </summary>
        [Authorize(Policy = "AdminOnly")]
        [HttpPost]
        public async Task<ResultModel> AdminAddAjax(int uid, int isAdmin)
        {
            ResultModel resultModel = new ResultModel();
            // 提權的人
            string? token = User.FindFirstValue("token");
            string url = _config["IP"] + "/admin/add";
            HttpMethod httpMethod = HttpMethod.Post;
            // A one-element array with an empty name, permissions [1] and enabled 1. It is sent
            // only in the add branch.
            var userData = new[] { new { uid = uid, name = "", permissions = new int[] { 1 }, enabled = 1 } };

            User existAdmin = new User();

            //判斷原來的admin
            url = _config["IP"] + "/admin/list";
            httpMethod = HttpMethod.Post;

            string[] types = { "admin" };
            var type = new
            {
                types = types
            };
            Dictionary<string, string> parameters = new Dictionary<string, string>
            {
                { "token", token }, { "types", JsonConvert.SerializeObject(type) }, { "email", "1" }, { "phone", "1" }
            };
            ResultModel result = await _callApi.CallAPI(url, parameters, httpMethod);
            UserResponse UserAdmin = new UserResponse();
            if (result.IsSuccess)
            {
                UserAdmin = JsonConvert.DeserializeObject<UserResponse>(result.Data.ToString());
                // FirstOrDefault gives null when the uid is not yet an admin, which is what sends
                // control into the add branch. If the list call fails, the failure is answered.
                existAdmin = UserAdmin.Users.Where(u => u.uid == uid).FirstOrDefault();
            }
            else
            {
                resultModel.IsSuccess = false;
                resultModel.Message = result.Message;
                return resultModel;
            }
            // 若admin資料不存在
            if (existAdmin == null)
            {
                // 則增加admin角色
                if (isAdmin == 1)
                {
                    // For example, uid 12 missing from the list with isAdmin 1 sends user =
                    // [{"uid":12,"name":"","permissions":[1],"enabled":1}].
                    url = _config["IP"] + "/admin/add";
                    parameters = new Dictionary<string, string>
                    {
                        { "token", token }, { "user", JsonConvert.SerializeObject(userData) }
                    };
                    result = await _callApi.CallAPI(url, parameters, httpMethod);
                    if (result.IsSuccess)
                    {
                        Response user_Response = JsonConvert.DeserializeObject<Response>(result.Data.ToString());
                        if (user_Response.r == 0)
                        {
                            resultModel.IsSuccess = true;
                            resultModel.Message = "權限調整成功";
                            return resultModel;
                        }
                        else
                        {
                            resultModel.IsSuccess = false;
                            // The service message is converted with ToString, not serialized as in
                            // the page actions.
                            resultModel.Message = user_Response.m.ToString();
                            return resultModel;
                        }
                    }
                    resultModel.IsSuccess = false;
                    resultModel.Message = result.Message;
                    return resultModel;
                }
                // A uid missing from the list with any isAdmin other than 1 changes nothing and
                // reports failure.
                resultModel.IsSuccess = false;
                resultModel.Message = "非admin";
                return resultModel;
            }
            // 有的則改變啟用狀態
            url = _config["IP"] + "/admin/mod";
            httpMethod = HttpMethod.Post;
            existAdmin.enabled = isAdmin;// 把是否為admin調為要的值
            // The whole admin record from the list goes to /admin/mod. isAdmin 0 disables, 1
            // enables, and any other integer is sent unchanged.
            parameters = new Dictionary<string, string>
            {
                { "token", token }, { "data",  JsonConvert.SerializeObject(existAdmin) }
            };
            result = await _callApi.CallAPI(url, parameters, httpMethod);
            if (result.IsSuccess)
            {
                Response user_Response = JsonConvert.DeserializeObject<Response>(result.Data.ToString());
                if (user_Response.r == 0)
                {
                    resultModel.IsSuccess = true;
                    resultModel.Message = "權限調整成功";
                    return resultModel;
                }
                else
                {
                    resultModel.IsSuccess = false;
                    resultModel.Message = user_Response.m.ToString();
                    return resultModel;
                }
            }

            resultModel.IsSuccess = false;
            resultModel.Message = result.Message;
            return resultModel;
        }
        /// <summary>
        /// Sets a user's enabled value after confirming that the uid is in the full user list.
        /// </summary>
        [Authorize(Policy = "AdminOnly")]
        [HttpPost]
        public async Task<ResultModel> UserEnableAjax(int uid, int enabled)
        {
            ResultModel resultModel = new ResultModel();

            string? token = User.FindFirstValue("token");

            string url = _config["IP"] + "/user/list";
            HttpMethod httpMethod = HttpMethod.Post;

            string[] types = { "all" };
            var type = new
            {
                types = types
            };
            Dictionary<string, string> parameters = new Dictionary<string, string>
            {
                { "token", token }, { "types", JsonConvert.SerializeObject(type) }, { "email", "1" }, { "phone", "1" }
            };
            ResultModel result = await _callApi.CallAPI(url, parameters, httpMethod);

            if (result.IsSuccess)
            {
                UserResponse UserResponse = JsonConvert.DeserializeObject<UserResponse>(result.Data.ToString());
                if (UserResponse.userCount > 0)
                {
                    User? user = UserResponse.Users.Where(u => u.uid == uid).FirstOrDefault();
                    if (user == null)
                    {
                        resultModel.IsSuccess = false;
                        resultModel.Message = "user_id不存在";
                        return resultModel;
                    }
                    url = _config["IP"] + "/user/mod";
                    // Only uid and enabled are sent, so uid 7 with enabled 0 gives
                    // {"uid":7,"enabled":0}; the rest of the record is not included.
                    var enabledMod = new { uid = uid, enabled = enabled };
                    parameters = new Dictionary<string, string>
                    {
                        { "token", token }, { "data", JsonConvert.SerializeObject(enabledMod) }
                    };
                    result = await _callApi.CallAPI(url, parameters, httpMethod);
                    if (result.IsSuccess)
                    {
                        Response user_Response = JsonConvert.DeserializeObject<Response>(result.Data.ToString());
                        if (user_Response.r == 0)
                        {
                            resultModel.IsSuccess = true;
                            resultModel.Message = "權限調整成功";
                            return resultModel;
                        }
                    }
                    // A failed call and a non-zero status both end here with the same generic
                    // text; the service's m is not passed on.
                    resultModel.IsSuccess = false;
                    resultModel.Message = "發生錯誤";
                    return resultModel;
                }
                // Reached when the list holds no users.
                resultModel.IsSuccess = false;
                resultModel.Message = "發生錯誤";
                return resultModel;
            }
            resultModel.IsSuccess = false;
            resultModel.Message = "發生錯誤";
            return resultModel;
        }

        /// <summary>
        /// Carries no Authorize attribute, so it also runs for visitors who are not signed in.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> Logout()
        {
            // Called without a scheme name, so it signs out of the default authentication scheme.
            await HttpContext.SignOutAsync();

            // 擦除所有現有的客戶端 Cookie
            foreach (var cookie in Request.Cookies.Keys)
            {
                // Writes a delete instruction on the response for each cookie name the browser
                // sent with this request.
                HttpContext.Response.Cookies.Delete(cookie);
            }
            // Ends on the sign-in form.
            return RedirectToAction("Login");
        }
    }
}
