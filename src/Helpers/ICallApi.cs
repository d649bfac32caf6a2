/*
 * Program registers CallApi as a typed HttpClient behind this interface, so consumers receive it
 * by injection.
 */
using backstage.Models;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace backstage.Helpers
{
    public interface ICallApi
    {
        Task<ResultModel> CallAPI(string url, Dictionary<string, string> param, HttpMethod method);
    }
}
