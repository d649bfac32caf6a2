/*
 * Sends one request per call through the injected HttpClient and folds the outcome into a
 * ResultModel, so callers check IsSuccess and Message rather than catch exceptions. A non-success
 * status still returns the reply body in Data, while a thrown exception leaves Data as an empty
 * string.
 */
using backstage.Models;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace backstage.Helpers
{
    // Posts the parameters form-encoded to the remote service and hands back its reply body.
    public class CallApi : ICallApi
    {
        private readonly HttpClient _httpClient;

        public CallApi(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        public async Task<ResultModel> CallAPI(string url, Dictionary<string, string> param, HttpMethod method)
        {
            ResultModel result = new ResultModel();
            try
            {
                // A null param makes FormUrlEncodedContent throw, and the catch below turns that
                // into a failed result.
                var request = new HttpRequestMessage(method, url) { Content = new FormUrlEncodedContent(param) };
                HttpResponseMessage response = await _httpClient.SendAsync(request);
                result.Data = await response.Content.ReadAsStringAsync();
                result.IsSuccess = response.IsSuccessStatusCode;
                if (!result.IsSuccess)
                {
                    // A 404 whose reason phrase is Not Found, for example, gives the message "404
                    // Not Found", with the body still kept in Data.
                    result.Message = (int)response.StatusCode + " " + response.ReasonPhrase;
                }
            }
            catch (Exception ex)
            {
                result.IsSuccess = false;
                result.Data = "";
                result.Message = ex.Message;
            }
            return result;
        }
    }
}
