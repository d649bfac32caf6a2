/*
 * Serves back-office pages and script endpoints for managing token vaults per merchant: vault
 * lists, each vault's fields, the users assigned to a field, and the masks on a field. Every
 * action fills a string-keyed parameter dictionary and posts it through ICallApi to a backend path
 * prefixed with the "IP" configuration value. It then deserializes result.Data with Newtonsoft and
 * treats r == 0 as backend success. Page actions fill ViewBag and return views, form writes leave
 * TempData["IsSuccess"] and TempData["msg"] before redirecting, and the mask actions return a
 * ResultModel to their caller. The signed-in user's "token" claim is forwarded to the merchant and
 * user endpoints.
 */
using System;
using System.Threading.Tasks;
using NLog;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using backstage.Helpers;
using backstage.Models.Users;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Security.Claims;
using backstage.Models;
using backstage.Models.TokenVault;
using System.Linq;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Authorization;
using System.Text.Json;
using TokenVault_management.Models;
using System.Text.Encodings.Web;
using System.Text.RegularExpressions;
using System.Net.Http;
using Microsoft.AspNetCore.Routing;

namespace backstage.Controllers
{
public class TokenVaultController : Controller
{
	private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
	private readonly IHttpContextAccessor _httpContextAccessor;
	/// <summary>
	/// Supplies the "IP" base address that every backend path, such as "/v2/vault/get", is appended
	/// to.
	/// </summary>
	private readonly IConfiguration _config;

	/// <summary>
	/// Carries all backend traffic; the ResultModel it returns gates parsing through IsSuccess and
	/// holds the reply JSON text in Data.
	/// </summary>
	private readonly ICallApi _callApi;
		public TokenVaultController(IConfiguration config,
		 ICallApi callApi, IHttpContextAccessor httpContextAccessor)
	{
		_config = config;
		_callApi = callApi;
		_httpContextAccessor = httpContextAccessor;
	}
	/// <summary>
	/// Prepares only the merchant dropdown and passes merchantId to the view. If the call fails or
	/// r is nonzero, DepartmentsList stays unset and the view still renders.
	/// </summary>
	[HttpGet]
	public async Task<IActionResult> List(int merchantId)
	{
		ViewBag.Merchant_id = merchantId;

		DepartmentsResponse dp = new DepartmentsResponse();
		var url = _config["IP"] + "/merchant/list";
		var httpMethod = HttpMethod.Post;
		// FindFirstValue returns null when the claim is absent, so a session without a "token"
		// claim sends a null token.
		var access_token = User.FindFirstValue("token");
		var param = new Dictionary<string, string>
		{
			{"token",access_token}
		};
		ResultModel result = await _callApi.CallAPI(url, param, httpMethod);
		if (result.IsSuccess)
		{
			dp = JsonConvert.DeserializeObject<DepartmentsResponse>(result.Data.ToString());
			if (dp.r == 0)
			{
				// Each option's value is the merchant id and its text is "id_name", so merchant 7
				// named "Sales" shows as "7_Sales".
				ViewBag.DepartmentsList = dp.merchants.Select(o => new SelectListItem
				{
					Value = o.merchant_id.ToString(),
					Text = o.merchant_id.ToString() + "_" + o.name
				}).ToList();

			}
		}
		return View();

	}
	/// <summary>
	/// Makes two /v2/vault/get calls that differ only in "info": INFO for the vault header, then
	/// FIELDS for the view model. Unauthenticated callers are sent to login before any backend
	/// call.
	/// </summary>
	[HttpGet]
	public async Task<IActionResult> ListFields([FromQuery] int Merchant_id, int vault_id)
    {
        TokenVaultResponse response = new TokenVaultResponse();
        if (!User.Identity.IsAuthenticated) { return RedirectToAction("Login", "User"); }
        ViewBag.Merchant_id = Merchant_id;
        ViewBag.vault_id = vault_id;


		var httpMethod = HttpMethod.Post;
		var url = _config["IP"] + "/v2/vault/get";
		var param = new Dictionary<string, string>
		{
			{"Merchant_id",Merchant_id.ToString()},
			{"id",vault_id.ToString()},
			{ "info","INFO"}
		};
		ResultModel result = await _callApi.CallAPI(url, param, httpMethod);
		if (result.IsSuccess)
		{
			response = JsonConvert.DeserializeObject<TokenVaultResponse>(result.Data.ToString());
			if (response.r == 0)
			{
				// An r == 0 reply with an empty info list means the vault id was not found for
				// this merchant, so the page goes back to the list.
				if (response.info.Count > 0)
				{
					ViewBag.VaultInfo = response.info[0];
				}
				else
				{
					return RedirectToAction("List");
				}
			}
		}
		// Runs even when the INFO call failed; in that case ViewBag.VaultInfo is simply unset.
		url = _config["IP"] + "/v2/vault/get";
		httpMethod = HttpMethod.Post;
		param = new Dictionary<string, string>
		{
			{"Merchant_id",Merchant_id.ToString()},
			{"id",vault_id.ToString()},
			{ "info","FIELDS"}
		};
		result = await _callApi.CallAPI(url, param, httpMethod);
		if (result.IsSuccess)
		{
			var resultInfo = JsonConvert.DeserializeObject<FieldsResponse>(result.Data.ToString());
			if (resultInfo.r == 0)
			{
				return View(resultInfo);

			}
		}
		// Reached when the FIELDS call fails or returns nonzero r, and renders with a null model.
		return View();
	}

	/// <summary>
	/// Makes three calls in order. USERS loads the vault's fields with their assigned users.
	/// /user/list supplies every user so the dropdown can offer only those not yet on the field.
	/// MASKS turns each user's mask ids into readable text. The view model is the selected field's
	/// user list, enriched in place.
	/// </summary>
	[HttpGet]
	public async Task<IActionResult> ListUsers(int Merchant_id, int vault_id, int field_id)
	{
		ViewBag.Merchant_id = Merchant_id;
		ViewBag.vault_id = vault_id;
		ViewBag.field_id = field_id;

		var url = _config["IP"] + "/v2/vault/get";
		var httpMethod = HttpMethod.Post;
		var access_token = User.FindFirstValue("token");
		var param = new Dictionary<string, string>
		{
			{"Merchant_id",Merchant_id.ToString()},
			{"id",vault_id.ToString()},
			{"info","USERS"}
		};
		ResultModel result = await _callApi.CallAPI(url, param, httpMethod);
		if (result.IsSuccess)
		{
			var resultInfo = JsonConvert.DeserializeObject<FieldsResponse>(result.Data.ToString());
			if (resultInfo.r == 0)
			{
				// The field is picked by id from the USERS reply; an unknown field_id renders the
				// view with no model and skips the later calls.
				var field = resultInfo.fields.Where(f => f.id == field_id).FirstOrDefault();
				if (field == null) { return View(); }

				foreach (var u in field.users)
				{
					// Shows the raw mask ids, so masks 2 and 5 become "[2, 5]".
					u.masksText = "[" + string.Join(", ", u.masks) + "]";
				}


				url = _config["IP"] + "/user/list";
				httpMethod = HttpMethod.Post;
				// The types filter is sent as its own JSON string, {"types":["all"]}, inside the
				// form parameters.
				var types = new string[] { "all" };
				var type = new
				{
					types
				};
				param = new Dictionary<string, string>
				{
					{"token",access_token}, {"types", JsonConvert.SerializeObject(type)}, {"email","1"},{"phone","1"}
				};
				result = await _callApi.CallAPI(url, param, httpMethod);
				if (result.IsSuccess)
				{
					UserResponse userResponse = JsonConvert.DeserializeObject<UserResponse>(result.Data.ToString());
					List<User> newUserList = new List<User>();
				// Keeps users whose uid is not already on the field. For example, field users 3
				// and 4 against all users 1 to 5 leave 1, 2 and 5.
				foreach (var user in userResponse.Users)
				{
					bool userOnField = field.users.Any(uu => uu.uid == user.uid); 
					if (!userOnField)
					{
						newUserList.Add(user);
					}
				}
				// Option text is "uid_name, username", so uid 5 named Ann with username ann01
				// shows "5_Ann, ann01".
				ViewBag.users = newUserList.Select(o => {
	SelectListItem s = new SelectListItem();
	s.Value = o.uid.ToString();
	s.Text = o.uid.ToString() + "_" + o.name + ", " + o.username;
	return s;
}).ToList();

				}


				// The MASKS reply replaces resultInfo, but field still points at the USERS reply's
				// field, whose user objects are the view model.
				url = _config["IP"] + "/v2/vault/get";
				httpMethod = HttpMethod.Post;
				 param = new Dictionary<string, string>
				{
					{"Merchant_id",Merchant_id.ToString()},
					{"id",vault_id.ToString()},
					{"info","MASKS"}
				};
				result = await _callApi.CallAPI(url, param, httpMethod);
				if (result.IsSuccess)
				{
					resultInfo = JsonConvert.DeserializeObject<FieldsResponse>(result.Data.ToString());

					foreach (var u in field.users)
					{
						// Users with no mask ids keep masksSettingText unset.
						if ( u.masks.Count> 0)
						{
							List<string> maskTexts = new List<string>();
							var fieldMask = resultInfo.fields.FirstOrDefault(f=>f.id == field_id) ;
							foreach (var maskId in u.masks)
							{
								// Mask ids with no matching mask are skipped. Ids 2 and 9, where
								// only 2 exists, yield a single entry.
								var mask = fieldMask.masks.FirstOrDefault(m => m.id == maskId);
								if (mask != null)
								{
									// 組合要顯示的文字，例如 "[id] - name - setting"
									string displayText = $"[{mask.id}] - {mask.name} - {mask.setting}";
									maskTexts.Add(displayText);
								}
							}
							// Several masks are joined with ", " into one line per user.
							u.masksSettingText = string.Join(", ", maskTexts);
						}

					
					}
				}

				// Reached even if the MASKS call failed; the users then carry only masksText.
				return View(field.users);
			}
		}
		return View();



	}
	/// <summary>
	/// Reads a JSON body that must hold integer Merchant_id, vault_id, field_id and user_id; a
	/// missing property or non-number makes GetProperty or GetInt32 throw. The action checks that
	/// the user, merchant and field exist, then writes in order: merchant membership, vault access,
	/// field assignment. It stops at the first failure, and no step here undoes an earlier write.
	/// </summary>
	[Authorize(Policy = "AdminOnly")]
	[HttpPost]
	public async Task<IActionResult> AddUsers([FromBody] JsonElement requestData)
	{
		int Merchant_id = requestData.GetProperty("Merchant_id").GetInt32();
		int vault_id = requestData.GetProperty("vault_id").GetInt32();
		int field_id = requestData.GetProperty("field_id").GetInt32();
		int user_id = requestData.GetProperty("user_id").GetInt32();
			        // Shared by every redirect so failures return to the same ListUsers page;
			        // success sends the same values to ListFields.
			        var routeValues = new RouteValueDictionary();
					routeValues.Add("Merchant_id",Merchant_id.ToString());
					routeValues.Add("vault_id",vault_id.ToString());
					routeValues.Add("field_id",field_id.ToString());
		    if (!User.Identity.IsAuthenticated) { return RedirectToAction("Login", "User"); }
			string access_token = User.FindFirstValue("token");
			string url = _config["IP"] + "/user/list";
			var httpMethod = HttpMethod.Post;
			var types = new string[] { "all" };
			var type = new
			{
				types
			};
			var paramGetUser = new Dictionary<string, string>
			{
				{"token",access_token}, {"types", JsonConvert.SerializeObject(type)}, {"email","1"},{"phone","1"}
			};
			ResultModel result = await _callApi.CallAPI(url, paramGetUser, httpMethod);
			if (result.IsSuccess)
			{
				UserResponse userResponse = JsonConvert.DeserializeObject<UserResponse>(result.Data.ToString());
				// A zero userCount is reported the same as a uid that is not found.
				if (userResponse.userCount > 0)
				{
					User user = userResponse.Users.Where(u=>u.uid == user_id).FirstOrDefault();
					if (user == null)
					{
						TempData["IsSuccess"] = false;
						TempData["msg"] = "user_id不存在";
						return RedirectToAction("ListUsers", routeValues);
					}
				}
				else
				{
					TempData["IsSuccess"] = false;
					TempData["msg"] ="user_id不存在";
					return RedirectToAction("ListUsers", routeValues);
				}
			}
			else
			{
				TempData["IsSuccess"] = false;
				TempData["msg"] ="檢查field_id失敗";
				return RedirectToAction("ListUsers", routeValues);
			}
			// 檢查部門是否存在
			url = _config["IP"] + "/merchant/list";
			httpMethod = HttpMethod.Post;
				// The merchant check lists all merchants visible to the token and looks for
				// Merchant_id among them.
				var getMerchantParam = new Dictionary<string, string>
				{
					{"token",access_token}
				};
			result = await _callApi.CallAPI(url, getMerchantParam, httpMethod);
			if (result.IsSuccess)
			{
				var response = JsonConvert.DeserializeObject<DepartmentsResponse>(result.Data.ToString());
				// An empty merchant list is reported as a missing merchant_id.
				if (response.count > 0)
				{
					var dp = response.merchants.Where(m => m.merchant_id == Merchant_id).FirstOrDefault();
					if (dp == null)
					{
						TempData["IsSuccess"] = false;
						TempData["msg"] = "merchant_id不存在";
						return RedirectToAction("ListUsers", routeValues);
					}

				}
				else
				{
					TempData["IsSuccess"] = false;
					TempData["msg"] = "merchant_id不存在";
					return RedirectToAction("ListUsers", routeValues);
				}
			}
			else{
					TempData["IsSuccess"] = false;
					TempData["msg"] = "檢查merchant_id失敗";
					return RedirectToAction("ListUsers", routeValues);
			}


			//先檢查field_id是否存在
			var checkFieldUrl = _config["IP"] + "/v2/vault/get";
			httpMethod = HttpMethod.Post;
			// Asks for the vault's FIELDS to confirm field_id belongs to this vault before any
			// write.
			var param = new Dictionary<string, string>
				{
					{"Merchant_id",Merchant_id.ToString()},
					{"id",vault_id.ToString()},
					{"info","FIELDS"}
				};

			result = await _callApi.CallAPI(checkFieldUrl, param, httpMethod);
			if (result.IsSuccess)
			{
				var resultInfo = JsonConvert.DeserializeObject<FieldsResponse>(result.Data.ToString());
				// Only the fields list is inspected here; an empty list is reported as a missing
				// field.
				if (resultInfo.fields.Count > 0)
				{
					var field = resultInfo.fields.Where(m => m.id == field_id).FirstOrDefault();
					if (field == null)
					{
						TempData["IsSuccess"] = false;
						TempData["msg"] ="field_id不存在";
						return RedirectToAction("ListUsers", routeValues);
					}
				}
				else
				{
					TempData["IsSuccess"] = false;
					TempData["msg"] ="field_id不存在";
					return RedirectToAction("ListUsers", routeValues);
				}
			}
			else{
						TempData["IsSuccess"] = false;
						TempData["msg"] ="檢查field_id失敗";
						return RedirectToAction("ListUsers", routeValues);
			}



			url = _config["IP"] + "/merchant/adduser";
			httpMethod = HttpMethod.Post;
			// The department payload is a one-element JSON array with ids as strings: user 12 in
			// merchant 7 gives [{"id":"12","department":"7"}].
			var paramDepartment = new[] {
				new { id=user_id.ToString(), department=Merchant_id.ToString() }
			};
			var addUserToDP = new Dictionary<string, string>
				{
					{ "token", access_token },
					{ "data", JsonConvert.SerializeObject(paramDepartment) }
				};
			result = await _callApi.CallAPI(url, addUserToDP, httpMethod);
			// The short-circuit parses Data only after a successful call, and a nonzero r counts
			// as failure.
			if (!result.IsSuccess || JsonConvert.DeserializeObject<DepartmentsResponse>(result.Data.ToString()).r != 0)
			{
						TempData["IsSuccess"] = false;
						TempData["msg"] = "加入部門失敗";
						return RedirectToAction("ListUsers", routeValues);
			}
			// AddUsers to token vault access
			var addUserToVault = _config["IP"] + "/merchant/vault/access";
			httpMethod = HttpMethod.Post;
			var paramAddUserToVault = new Dictionary<string, string>
				{
					{"token",access_token},{"vault_id",vault_id.ToString()},{"access_code","31"},{"merchant_id",Merchant_id.ToString()},{"user_id",user_id.ToString()}
				};

			result = await _callApi.CallAPI(addUserToVault, paramAddUserToVault, httpMethod);
			// Only transport success is checked for the access grant; the reply body is not
			// parsed.
			if (!result.IsSuccess)
			{
						TempData["IsSuccess"] = false;
						TempData["msg"] = "加入vault失敗";
						return RedirectToAction("ListUsers", routeValues);
			}

			//AddUsers to vault field
			FieldsResponse fieldResponse = new FieldsResponse();
			var addUserFieldURL = _config["IP"] + "/v2/vault"; 
			httpMethod = HttpMethod.Post;
			// Sent as a single JSON object, not an array, with uid and fid plus flags that are all
			// fixed at 1.
			var addUserToField = new
			{
				act="ADD",
				uid=user_id,
				fid=field_id, 
				igc=1,
				mask=1,
				pqc=1,
				igm=1,
				pqm=1
			};
			var paramAddUserFieldURL = new Dictionary<string, string>
				{
					{"id",vault_id.ToString() },{ "info","USERS"},{"Merchant_id",Merchant_id.ToString() },
					{"data",JsonConvert.SerializeObject(addUserToField)}
				};
			result = await _callApi.CallAPI(addUserFieldURL, paramAddUserFieldURL, httpMethod);
			if (result.IsSuccess)
			{
				fieldResponse = JsonConvert.DeserializeObject<FieldsResponse>(result.Data.ToString());
				if (fieldResponse.r != 0)
				{
						TempData["IsSuccess"] = false;
						TempData["msg"] = "加入Fields失敗";
						return RedirectToAction("ListUsers", routeValues);
				}
				// Only a successful field assignment leads to ListFields; that page also receives
				// field_id as an extra query value.
				TempData["IsSuccess"] = true;
				TempData["msg"] = "加入Fields成功";
				return RedirectToAction("ListFields", routeValues);
			}


			// Reached when the field-assignment call itself fails.
			TempData["IsSuccess"] = false;
			TempData["msg"] ="加入Fields失敗";
			return RedirectToAction("ListUsers",routeValues);

	}
	/// <summary>
	/// Calls /v2/vault/get twice: INFO for the vault name, then MASKS for the field. url and
	/// httpMethod are reused because only "info" changes.
	/// </summary>
	[HttpGet]
	public async Task<IActionResult> ListMasks(int Merchant_id, int vault_id, int field_id)
	{
		if (!User.Identity.IsAuthenticated) { return RedirectToAction("Login", "User"); }
		ViewBag.Merchant_id = Merchant_id;
		ViewBag.vault_id = vault_id;
		ViewBag.field_id = field_id;
		var routeValues = new RouteValueDictionary();
		routeValues.Add("Merchant_id",Merchant_id.ToString());
		routeValues.Add("vault_id",vault_id.ToString());
		routeValues.Add("field_id",field_id.ToString());
		var url = _config["IP"] + "/v2/vault/get";
		var httpMethod = HttpMethod.Post;
		var param = new Dictionary<string, string>
		{
			{"Merchant_id",Merchant_id.ToString()},
			{"id",vault_id.ToString()},
			{ "info","INFO"}
		};
		ResultModel result = await _callApi.CallAPI(url, param, httpMethod);
		if (result.IsSuccess)
		{
			TokenVaultResponse response = JsonConvert.DeserializeObject<TokenVaultResponse>(result.Data.ToString());
			// A failed INFO call leaves VaultName unset but does not stop the page.
			if (response.r == 0 && response.info.Count >0)
			{
					ViewBag.VaultName = response.info[0].name;
			}
		}
		param = new Dictionary<string, string>
		{
			{"Merchant_id",Merchant_id.ToString()},
			{"id",vault_id.ToString()},
			{ "info","MASKS"}
		};
		result = await _callApi.CallAPI(url, param, httpMethod);
		if (result.IsSuccess)
		{
			var resultInfo = JsonConvert.DeserializeObject<FieldsResponse>(result.Data.ToString());
			if (resultInfo.r == 0 && resultInfo.fields.Count>0)
			{
				var field = resultInfo.fields.Where(f => f.id == field_id).FirstOrDefault();
				if (field != null)
				{
					ViewBag.FieldName = field.name;
					
					return View(field.masks);
				}
			}
		}
		// Any failure in the MASKS step, including an unknown field_id, returns to ListFields for
		// the same merchant and vault.
		return RedirectToAction("ListFields",routeValues);

	}
	/// <summary>
	/// Binds FieldForCreate from the posted form and always ends with a redirect to ListFields.
	/// routeValues is built before the try so the catch can use it.
	/// </summary>
	[Authorize(Policy = "AdminOnly")]
	[HttpPost]
	public async Task<IActionResult> CreateField(FieldForCreate FieldForCreate)
	{
		 var routeValues = new RouteValueDictionary();
					routeValues.Add("Merchant_id",FieldForCreate.merchant_id.ToString());
					routeValues.Add("vault_id",FieldForCreate.vault_id.ToString());


		try
		{
			var url = _config["IP"] + "/v2/vault";
			if (!User.Identity.IsAuthenticated) { return RedirectToAction("Login", "User"); }

			// An empty name is rejected before any backend call.
			if (string.IsNullOrEmpty(FieldForCreate.name))
			{
			TempData["IsSuccess"] = false;
			TempData["msg"] = "名稱不能為空";
				return RedirectToAction("ListFields",routeValues);
			}
			var httpMethod = HttpMethod.Post;
			// The data is an array holding one ADD entry; key_name and name both take the
			// submitted name, and searchable is always true.
			var field = new[] {
								new {act="ADD", key_name=FieldForCreate.name, name=FieldForCreate.name, format_exp = FieldForCreate.format_exp, searchable = true },
							}; 
			var param = new Dictionary<string, string>
		{
			{"Merchant_id",FieldForCreate.merchant_id.ToString()},
			{"info","FIELDS"},
			{"id",FieldForCreate.vault_id.ToString()},
			{"data",JsonConvert.SerializeObject( field)}
		};
			ResultModel result = await _callApi.CallAPI(url, param, httpMethod);
			if (result.IsSuccess)
			{
				FieldsResponse fieldsResponse = JsonConvert.DeserializeObject<FieldsResponse>(result.Data.ToString());

				if (fieldsResponse.r == 0)
				{
					// r == 0 with a non-null failInfo is reported as failure. The entries are
					// joined, and Regex.Unescape turns escape sequences such as \n back into
					// characters.
					if (fieldsResponse.failInfo == null)
					{
						TempData["IsSuccess"] = true;
						TempData["msg"] = "Create success";
						return RedirectToAction("ListFields",routeValues);
					}
					else
					{
						TempData["IsSuccess"] = false;
						TempData["msg"] = Regex.Unescape(string.Join(", ", fieldsResponse.failInfo));
						return RedirectToAction("ListFields",routeValues);
					}
				}
				// A nonzero r shows the transport ResultModel's Message, not the backend's m.
				TempData["IsSuccess"] = false;
				TempData["msg"] = result.Message;
				return RedirectToAction("ListFields",routeValues);
			}
		}
		catch (Exception e)
		{
			TempData["IsSuccess"] = false;
			// Appends the inner exception's message when there is one.
			TempData["msg"] = e.Message + e.InnerException?.Message;
				return RedirectToAction("ListFields",routeValues);
		}
		// Reached when the backend call itself fails.
		TempData["IsSuccess"] = false;
		TempData["msg"] = "Create fail.";
				return RedirectToAction("ListFields",routeValues);
	}
	/// <summary>
	/// Returns 0 for text that does not parse as an int: "12" gives 12, while "", "abc" and
	/// "99999999999", which overflows, all give 0. Only CreateMask uses it, so blank size fields
	/// there become 0 instead of throwing.
	/// </summary>
	private int GetValidIntegerValue(string input)
{
    int result;
    if (int.TryParse(input, out result))
    {
        return result;
    }
    return 0;
}
	/// <summary>
	/// Returns a ResultModel directly, for script callers posting a form. The setting is serialized
	/// first with System.Text.Json: mask 4, size_init 2 and size_end 8 give
	/// {"up":4,"min":2,"max":8}. That string is then embedded as the setting value inside the
	/// Newtonsoft-serialized data array.
	/// </summary>
	[Authorize(Policy = "AdminOnly")]
	[HttpPost]
	public async Task<ResultModel> CreateMask(IFormCollection form)
	{
		ResultModel result = new ResultModel();
		try
		{
			var url = _config["IP"] + "/v2/vault";

			if (string.IsNullOrEmpty(form["name"]))
			{
				result.IsSuccess = false;
				result.Message = "名稱不能為空";
				return result;
			}
			var httpMethod = HttpMethod.Post;
			var maskSetting = new
			{
				up=GetValidIntegerValue(form["mask"]), 
				min=GetValidIntegerValue(form["size_init"]), 
				max=GetValidIntegerValue(form["size_end"]), 
			};
			var maskJson = System.Text.Json.JsonSerializer.Serialize(maskSetting);
			// field_id and type go through Convert.ToInt32, so non-numeric text throws and is
			// reported by the catch.
			var masks = new[] {
				new {act = "ADD", field_id  = Convert.ToInt32(form["field_id"]), name  = form["name"].ToString(), type = Convert.ToInt32(form["type"]), setting =maskJson },
			};
			// merchant_id and vault_id are forwarded as the raw form strings, without parsing.
			var param = new Dictionary<string, string>
			{
				{"Merchant_id",form["merchant_id"]},
				{"info","MASKS"},
				{"id",form["vault_id"]},
				{"data",JsonConvert.SerializeObject( masks)}
			};
			ResultModel responseMessage = await _callApi.CallAPI(url, param, httpMethod);
			if (responseMessage.IsSuccess)
			{
				Response maskResponse = JsonConvert.DeserializeObject<Response>(responseMessage.Data.ToString());

				// Follows the same rules as CreateField: r == 0 with no failInfo is success, and
				// failInfo entries are unescaped and joined.
				if (maskResponse.r == 0)
				{
					if (maskResponse.failInfo == null)
					{

						result.IsSuccess = true;
						result.Message = "Create success";
						return result;
					}
					else
					{
						result.IsSuccess = false;
						result.Message = Regex.Unescape(string.Join(", ", maskResponse.failInfo));
						return result;
					}
				}
				else
				{
					result.IsSuccess = false;
					// A nonzero r returns the backend's m text as the message.
					result.Message = maskResponse.m.ToString();
					return result;
				}
			}
		}
		catch (Exception e)
		{
			result.IsSuccess = false;
			//添加內部訊息
			result.Message = e.Message + e.InnerException?.Message;
			return result;
		}
		result.IsSuccess = false;
		result.Message = "Create fail.";
		return result;
	}
	/// <summary>
	/// Mirrors CreateMask with act "DEL" and the mask identified by mask_id. A name is still
	/// required, and the setting fields go through Convert.ToInt32, so they must be numeric here
	/// too or the catch reports the error. The success message text is the same as for create.
	/// </summary>
	[Authorize(Policy = "AdminOnly")]
	[HttpPost]
	public async Task<ResultModel> DeleteMask(IFormCollection form)
	{
		ResultModel result = new ResultModel();
		try
		{
			var url = _config["IP"] + "/v2/vault";

			if (string.IsNullOrEmpty(form["name"]))
			{
				result.IsSuccess = false;
				result.Message = "名稱不能為空";
				return result;
			}
			var httpMethod = HttpMethod.Post;
			var maskSetting = new
			{
				up=Convert.ToInt32(form["mask"]), 
				min=Convert.ToInt32(form["size_init"]), 
				max=Convert.ToInt32(form["size_end"]), 
			};
			var maskJson = System.Text.Json.JsonSerializer.Serialize(maskSetting);
			var masks = new[] {
				new {act = "DEL", id=Convert.ToInt32(form["mask_id"]), name  = form["name"].ToString(), type = Convert.ToInt32(form["type"]), setting =maskJson },
			};
			var param = new Dictionary<string, string>
			{
				{"Merchant_id",form["merchant_id"]},
				{"info","MASKS"},
				{"id",form["vault_id"]},
				{"data",JsonConvert.SerializeObject( masks)}
			};
			ResultModel responseMessage = await _callApi.CallAPI(url, param, httpMethod);
			if (responseMessage.IsSuccess)
			{
				Response maskResponse = JsonConvert.DeserializeObject<Response>(responseMessage.Data.ToString());

				if (maskResponse.r == 0)
				{
					if (maskResponse.failInfo == null)
					{

						result.IsSuccess = true;
						result.Message = "Create success";
						return result;
					}
					else
					{
						result.IsSuccess = false;
						result.Message = Regex.Unescape(string.Join(", ", maskResponse.failInfo));
						return result;
					}
				}
				else
				{
					result.IsSuccess = false;
					result.Message = maskResponse.m.ToString();
					return result;
				}
			}
		}
		catch (Exception e)
		{
			result.IsSuccess = false;
			//添加內部訊息
			result.Message = e.Message + e.InnerException?.Message;
			return result;
		}
		result.IsSuccess = false;
		result.Message = "Create fail.";
		return result;
	}
	/// <summary>
	/// Mirrors DeleteMask with act "MOD", sending the full name, type and setting to replace those
	/// of mask_id. Non-numeric mask, size or id fields throw and are reported by the catch.
	/// </summary>
	[Authorize(Policy = "AdminOnly")]
	[HttpPost]
	public async Task<ResultModel> EditMask(IFormCollection form)
	{
		ResultModel result = new ResultModel();
		try
		{
			var url = _config["IP"] + "/v2/vault";

			if (string.IsNullOrEmpty(form["name"]))
			{
				result.IsSuccess = false;
				result.Message = "名稱不能為空";
				return result;
			}
			var httpMethod = HttpMethod.Post;
			var maskSetting = new
			{
				up=Convert.ToInt32(form["mask"]), 
				min=Convert.ToInt32(form["size_init"]), 
				max=Convert.ToInt32(form["size_end"]), 
			};
			var maskJson = System.Text.Json.JsonSerializer.Serialize(maskSetting);
			var masks = new[] {
				new {act = "MOD", id=Convert.ToInt32(form["mask_id"]), name  = form["name"].ToString(), type = Convert.ToInt32(form["type"]), setting =maskJson },
			};
			var param = new Dictionary<string, string>
			{
				{"Merchant_id",form["merchant_id"]},
				{"info","MASKS"},
				{"id",form["vault_id"]},
				{"data",JsonConvert.SerializeObject( masks)}
			};
			ResultModel responseMessage = await _callApi.CallAPI(url, param, httpMethod);
			if (responseMessage.IsSuccess)
			{
				Response maskResponse = JsonConvert.DeserializeObject<Response>(responseMessage.Data.ToString());

				if (maskResponse.r == 0)
				{
					if (maskResponse.failInfo == null)
					{

						result.IsSuccess = true;
						result.Message = "Create success";
						return result;
					}
					else
					{
						result.IsSuccess = false;
						result.Message = Regex.Unescape(string.Join(", ", maskResponse.failInfo));
						return result;
					}
				}
				else
				{
					result.IsSuccess = false;
					result.Message = maskResponse.m.ToString();
					return result;
				}
			}
		}
		catch (Exception e)
		{
			result.IsSuccess = false;
			//添加內部訊息
			result.Message = e.Message + e.InnerException?.Message;
			return result;
		}
		result.IsSuccess = false;
		result.Message = "Create fail.";
		return result;
	}



	/// <summary>
	/// Returns table rows as raw HTML text for the merchant's vaults. An empty list, nonzero r or
	/// failed call all return 200 with an empty body, so callers must treat empty content as no
	/// rows. Unauthenticated callers get a redirect, not rows.
	/// </summary>
	[HttpPost]
	public async Task<IActionResult> ListTokenVaultAjax(int merchantId)
    {
        if (!User.Identity.IsAuthenticated) { return RedirectToAction("Login", "User"); }
		var url = _config["IP"] + "/v2/vault/get";
		var httpMethod = HttpMethod.Post;
		  var param = new Dictionary<string, string>
        {
            {"Merchant_id" ,merchantId.ToString()}
        };
		ResultModel result = await _callApi.CallAPI(url, param, httpMethod);
		if (result.IsSuccess)
		{
			TokenVaultResponse response = JsonConvert.DeserializeObject<TokenVaultResponse>(result.Data.ToString());
			if (response.r == 0)
			{
				if (response.info.Count > 0)
				{
					// Rows are sorted by vault_id in ascending order, so ids 5, 2, 9 render as 2,
					// 5, 9.
					var orderedVaults = response.info.OrderBy(a => a.vault_id);
					string string_enabled = "關閉";
					string stringTable = "";
					foreach (var vault in orderedVaults)
					{
						// Only enabled == 1 shows the enabled label; every other value shows the
						// closed label.
						if(vault.enabled == 1)
						{
							string_enabled = "啟用";
						}
						else
						{
							string_enabled = "關閉";
						}
						// Free-text fields are HTML-encoded before being inserted, so a name of
						// "<b>" renders as "&lt;b&gt;". Ids and counts are inserted as numbers.
						string vaultName = HtmlEncoder.Default.Encode($"{vault.name}");
						string vaultDesc = HtmlEncoder.Default.Encode($"{vault.desc}");
						string vaultType = HtmlEncoder.Default.Encode($"{vault.type}");
						string vaultCreated = HtmlEncoder.Default.Encode($"{vault.created}");
						string trString = $@"<tr class=""expense-color"">
													<td><a asp-action=""Detail"" asp-route-Id=""{vault.vault_id}""> {vault.vault_id}</a></td>
													<td class=""tokenVaultRow"" data-merchantid=""{merchantId}""  data-vaultid=""{vault.vault_id}"" >{vaultName}</td>
													<td>{vaultDesc}</td>
													<td>{vaultType}</td>
													<td>{vaultCreated}</td>
                                                    <td>{string_enabled}</td>
                                                      <td>
                                                        <button class=""btn btnPermission btn-sm"" data-toggle=""modal"" data-target=""#permission"">權限</button>
                                                        <button class=""btn btnPermission btn-sm fieldsBtn"" data-Merchant_id=""{merchantId}"" data-vault_id=""{vault.vault_id}"" >欄位</button>
                                                      </td>
													<td>{vault.tokenCount}</td>
													<td>{vault.userCount}</td>
												
												</tr>";
						// Rows are concatenated in sorted order into one string.
						stringTable = stringTable + trString;
					}
					return Content(stringTable);
				}
				return Ok();
			}
			return Ok();
		}
		return Ok();


	}
	
	/// <summary>
	/// Loads only the merchant dropdown for the empty create form.
	/// </summary>
	[Authorize(Policy = "AdminOnly")]
	[HttpGet]
	public async Task<IActionResult> CreateTokenVault()
	{

		DepartmentsResponse dp = new DepartmentsResponse();
		var url = _config["IP"] + "/merchant/list";
		var httpMethod = HttpMethod.Post;
		var access_token = User.FindFirstValue("token");
		var param = new Dictionary<string, string>
		{
			{"token",access_token}
		};
		ResultModel result = await _callApi.CallAPI(url, param, httpMethod);
		if (result.IsSuccess)
		{
			dp = JsonConvert.DeserializeObject<DepartmentsResponse>(result.Data.ToString());
			if (dp.r == 0)
			{
				ViewBag.DepartmentsList = dp.merchants.Select(o => new SelectListItem
				{
					Value = o.merchant_id.ToString(),
					Text = o.merchant_id.ToString() + "_" + o.name
				}).ToList();

			}
		}
		return View();
	}

	/// <summary>
	/// Routed explicitly as /TokenVault/Edit/{id}, with merchantid read from the query string. It
	/// builds the dropdown, then loads the vault's INFO and uses the first entry as the model.
	/// </summary>
	[Authorize(Policy = "AdminOnly")]
	[HttpGet("/TokenVault/Edit/{id}")]
	public async Task<IActionResult> Edit(int id, [FromQuery] int merchantid)
	{

		DepartmentsResponse dp = new DepartmentsResponse();
		var url = _config["IP"] + "/merchant/list";
		var httpMethod = HttpMethod.Post;
		var access_token = User.FindFirstValue("token");
		var param = new Dictionary<string, string>
		{
			{"token",access_token}
		};
		ResultModel result = await _callApi.CallAPI(url, param, httpMethod);
		if (result.IsSuccess)
		{
			dp = JsonConvert.DeserializeObject<DepartmentsResponse>(result.Data.ToString());
			if (dp.r == 0)
			{
				ViewBag.DepartmentsList = dp.merchants.Select(o => new SelectListItem
				{
					Value = o.merchant_id.ToString(),
					Text = o.merchant_id.ToString() + "_" + o.name
				}).ToList();

			}
		}
		httpMethod = HttpMethod.Post;
		 url = _config["IP"] + "/v2/vault/get";
		 param = new Dictionary<string, string>
		{
			{"Merchant_id" ,merchantid.ToString()},
			{"id" , id.ToString() },
			{ "info","INFO"}
		};
		result = await _callApi.CallAPI(url, param, httpMethod);
		if (result.IsSuccess)
		{
			TokenVaultResponse response = JsonConvert.DeserializeObject<TokenVaultResponse>(result.Data.ToString());
			if (response.r == 0)
			{
				if (response.info.Count > 0)
				{
					return View(response.info[0]);
				}
				// An r == 0 reply with no entries means the vault was not found, so the page goes
				// back to the list.
				return RedirectToAction("List");
			}
		}
		return View();


	}

	/// <summary>
	/// Builds the dropdown first so that a re-rendered form, whether after validation errors or a
	/// backend rejection, still has its merchant options. Validation requires a non-empty name and
	/// a nonzero merchant_id. The whole model is then posted as JSON under "data".
	/// </summary>
	[Authorize(Policy = "AdminOnly")]
	[HttpPost]
	public async Task<IActionResult> CreateTokenVault(TokenVaultForCreate tokenVault)
	{
		DepartmentsResponse dp = new DepartmentsResponse();
		var url = _config["IP"] + "/merchant/list";
		var httpMethod = HttpMethod.Post;
		var access_token = User.FindFirstValue("token");
		var param = new Dictionary<string, string>
		{
			{"token",access_token}
		};
		ResultModel result = await _callApi.CallAPI(url, param, httpMethod);
		if (result.IsSuccess)
		{
			dp = JsonConvert.DeserializeObject<DepartmentsResponse>(result.Data.ToString());
			if (dp.r == 0)
			{
				ViewBag.DepartmentsList = dp.merchants.Select(o => new SelectListItem
				{
					Value = o.merchant_id.ToString(),
					Text = o.merchant_id.ToString() + "_" + o.name
				}).ToList();

			}
		}

		// This check comes after the dropdown call, so that call is made with whatever token claim
		// is present.
		if (!User.Identity.IsAuthenticated) { return RedirectToAction("Login", "User"); }
		if (string.IsNullOrEmpty(tokenVault.name))
		{
			ModelState.AddModelError("name", "名稱不能為空");
		}
		if (tokenVault.merchant_id == 0)
		{
			ModelState.AddModelError("merchant_id", "部門不能為空");
		}
		if (!ModelState.IsValid)
		{
			return View(tokenVault);
		}
		url = _config["IP"] + "/tsp/merchant/vault/add";
		param = new Dictionary<string, string>
				{
					{ "token", access_token },
					{ "data", JsonConvert.SerializeObject(tokenVault) }
				};
		// Reuses httpMethod from the dropdown call, which is still POST.
		result = await _callApi.CallAPI(url, param, httpMethod);
		if (result.IsSuccess)
		{
			UserAddResponse vaultAddResponse = JsonConvert.DeserializeObject<UserAddResponse>(result.Data.ToString());
			if (vaultAddResponse.r == 0)
			{
				TempData["IsSuccess"] = true;
				TempData["msg"] = "新增Vault成功";
				return RedirectToAction("List");
			}
			else
			{
				TempData["IsSuccess"] = false;
				// The backend's m is serialized to JSON text for display, so a plain string
				// arrives wrapped in quotes.
				TempData["msg"] = JsonConvert.SerializeObject(vaultAddResponse.m);


				// Fetches the merchant list a second time before re-rendering the form with the
				// submitted values.
				dp = new DepartmentsResponse();
				url = _config["IP"] + "/merchant/list";
				httpMethod = HttpMethod.Post;
				param = new Dictionary<string, string>
		{
			{"token",access_token}
		};
				result = await _callApi.CallAPI(url, param, httpMethod);
				if (result.IsSuccess)
				{
					dp = JsonConvert.DeserializeObject<DepartmentsResponse>(result.Data.ToString());
					if (dp.r == 0)
					{
						ViewBag.DepartmentsList = dp.merchants.Select(o => new SelectListItem
						{
							Value = o.merchant_id.ToString(),
							Text = o.merchant_id.ToString() + "_" + o.name
						}).ToList();

					}
				}
				return View(tokenVault);
			}

		}
		// Reached when the add call itself fails; the view gets no model, though the dropdown from
		// the first call may be set.
		return View();
	}

}
}
