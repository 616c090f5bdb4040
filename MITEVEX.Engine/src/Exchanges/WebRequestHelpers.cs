/*
 * Builds request URLs by joining a base URL, an endpoint path and a query string made from ordered
 * key/value pairs, in plain or percent-encoded form. It also maps the engine's HttpMethod enum to
 * the framework's HttpMethod.
 */
using System.Text;
using MITEVEX.Core.Utilities;
using MITEVEX.Models.EngineModels;
using HttpMethod = MITEVEX.Models.EngineModels.HttpMethod;

namespace MITEVEX.Engine.Exchanges
{
    public static class WebRequestHelpers
    {
        /// <summary>
        /// Parts are concatenated as-is with no slash inserted, so the base and endpoint must line
        /// up: "base" + "/v1/time" with a=1 and b=2 gives "base/v1/time?a=1&amp;b=2".
        /// </summary>
        public static string CreateURL(string restURL, string apiMethod, StringObjectPairCollection parameters)
        {
            if (string.IsNullOrEmpty(restURL))
            {
                throw new Exception("Need to have a baseURL to create a URL");
            }

            string methodAndParameters = CreateURLMethodAndParameters(apiMethod, parameters);

            return restURL + methodAndParameters;
        }

        public static string CreateURLMethodAndParameters(string apiMethod, StringObjectPairCollection parameters)
        {
            if (string.IsNullOrEmpty(apiMethod))
            {
                throw new Exception("Need to have a method to create a URL");
            }

            string url = apiMethod;

            string queryString = GetQueryString(parameters);
            if (!string.IsNullOrEmpty(queryString))
            {
                url += "?" + queryString;
            }

            return url;
        }

        /// <summary>
        /// Keys and values are written unescaped and in collection order; null or empty parameters
        /// give "". Each value must be non-null for ToString.
        /// </summary>
        public static string GetQueryString(StringObjectPairCollection parameters)
        {
            if (parameters == null || parameters.Count == 0)
                return "";

            var sb = new StringBuilder();

            bool firstDone = false;

            foreach (var item in parameters)
            {
                sb.Append(!firstDone ? "" : "&").Append(item.Key).Append("=").Append(item.Value.ToString());
                if (!firstDone)
                    firstDone = true;
            }

            return sb.ToString();
        }

        /// <summary>
        /// Each key and value is percent-encoded with Uri.EscapeDataString, so a space becomes
        /// "%20" and "&amp;" becomes "%26". An empty key or value is kept as an empty string,
        /// giving "=x" or "k=".
        /// </summary>
        public static string GetEscapedQueryString(StringObjectPairCollection parameters)
        {
            string result = "";

            if (parameters != null)
            {
                for (int i = 0; i < parameters.Count; i++)
                {
                    string key = parameters[i].Key;
                    if (!string.IsNullOrEmpty(key))
                    {
                        key = Uri.EscapeDataString(key);
                    }

                    string value = parameters[i].Value.ToString();
                    if (!string.IsNullOrEmpty(value))
                    {
                        value = Uri.EscapeDataString(value);
                    }

                    if (i > 0)
                    {
                        result += "&";
                    }

                    result += key + "=" + value;
                }
            }

            return result;
        }

        /// <summary>
        /// Only Get, Post, Put and Delete are mapped; any other value throws.
        /// </summary>
        public static System.Net.Http.HttpMethod ConvertToHttpMethod(HttpMethod method)
        {
            return method switch
            {
                HttpMethod.Get => System.Net.Http.HttpMethod.Get,
                HttpMethod.Post => System.Net.Http.HttpMethod.Post,
                HttpMethod.Put => System.Net.Http.HttpMethod.Put,
                HttpMethod.Delete => System.Net.Http.HttpMethod.Delete,
                _ => throw new Exception("HttpMethod not supported"),
            };
        }
    }
}
