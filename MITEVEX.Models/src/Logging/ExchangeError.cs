/*
 * Collects the details of a failed exchange request and renders them as indented multi-line log
 * text. The details cover the key's exchange and site, the HTTP status, error code, message, body,
 * URL, endpoint, method, parameters, headers and exception. ToString prints only the fields that
 * are set, trims long HTML bodies and drops non-HTML bodies on gateway timeouts.
 */
using MITEVEX.Core.Utilities;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.WebService.Models;
using System.Net;
using System.Text;
using HttpMethod = MITEVEX.Models.EngineModels.HttpMethod;

namespace MITEVEX.Models.Logging
{
    public class ExchangeError
    {
        /// <summary>
        /// Whether to write to App Logs.
        /// Default is true.
        /// </summary>
        public bool WriteToAppLogs { get; set; } = true;
        /// <summary>
        /// When null, ToString leaves out both the exchange name and site lines.
        /// </summary>
        public ApiKeyDTO? ApiKey { get; set; }
        public Exception? Exception { get; set; }
        /// <summary>
        /// Left at its default of zero, it counts as unset and is not printed.
        /// </summary>
        public HttpStatusCode HttpStatusCode { get; set; }
        public string CallingMethodName { get; set; }
        public string ExchangeErrorCode { get; set; }
        public string ExchangeErrorMessage { get; set; }
        public string ExchangeErrorJson { get; set; }
        public string ExchangeErrorResponseString { get; set; }
        public string Base_URL { get; set; }
        public string EndPoint { get; set; }
        public HttpMethod HttpMethod { get; set; }
        public bool PerformAuthentication { get; set; }
        public StringObjectPairCollection? Parameters { get; set; }
        public StringObjectPairCollection? Headers { get; set; }
        public WebHeaderCollection? WebHeaderCollection { get; set; }
        public ErrorSeverity Severity { get; set; } = ErrorSeverity.High; //increased from Medium to High because all these errors mean the the request failed

        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendLine("Encountered Exchange Error:");

            if (ApiKey != null) { stringBuilder.AppendLine($"\tExchangeName: {ApiKey.ExchangeName.ToString()}"); }
            if (ApiKey != null) { stringBuilder.AppendLine($"\tSite: {ApiKey.Site.ToString()}"); }
            if (HttpStatusCode != 0) { stringBuilder.AppendLine($"\tHttpStatusCode: {HttpStatusCode.ToString()}"); }
            // String fields are printed only when non-empty, so null and empty values are treated
            // alike.
            if (!string.IsNullOrEmpty(CallingMethodName)) { stringBuilder.AppendLine($"\tCallingMethodName: {CallingMethodName}"); }
            if (!string.IsNullOrEmpty(ExchangeErrorCode)) { stringBuilder.AppendLine($"\tExchangeErrorCode: {ExchangeErrorCode}"); }
            if (!string.IsNullOrEmpty(ExchangeErrorMessage)) { stringBuilder.AppendLine($"\tExchangeErrorMessage: {ExchangeErrorMessage}"); }
            if (!string.IsNullOrEmpty(ExchangeErrorJson))
            {
                // Example: an HTML body of 250 characters prints its first 100 characters plus the
                // trimmed note, while one of 80 characters falls to the next branch and prints
                // whole.
                if (ExchangeErrorJson.StartsWith("<!DOCTYPE html>") && ExchangeErrorJson.Length > 100)
                {
                    //some times the exchange returns html. One example is Binance Gateway time out.

                    //here we will trim the response if the response starts with html
                    stringBuilder.AppendLine($"\tExchangeErrorJson: {ExchangeErrorJson[..100]} ... trimmed rest of the html...");
                }
                else if (ExchangeErrorJson.StartsWith("<!DOCTYPE html>"))
                {
                    stringBuilder.AppendLine($"\tExchangeErrorJson: {ExchangeErrorJson}");
                }
                else if (HttpStatusCode != HttpStatusCode.GatewayTimeout)
                {
                    stringBuilder.AppendLine($"\tExchangeErrorJson: {ExchangeErrorJson}");
                }
            }
            if (!string.IsNullOrEmpty(ExchangeErrorResponseString)) { stringBuilder.AppendLine($"\tExchangeErrorResponseStream: {ExchangeErrorResponseString}"); }
            if (!string.IsNullOrEmpty(Base_URL)) { stringBuilder.AppendLine($"\tBase_URL: {Base_URL}"); }
            if (!string.IsNullOrEmpty(EndPoint)) { stringBuilder.AppendLine($"\tEndPoint: {EndPoint}"); }
            // HttpMethod and PerformAuthentication are printed every time, even when left at their
            // defaults.
            stringBuilder.AppendLine($"\tHttpMethod: {HttpMethod}");
            stringBuilder.AppendLine($"\tPerformAuthentication: {PerformAuthentication}");
            // Collections are serialized only when they hold at least one entry, and the label
            // runs straight into the serialized text with no separator.
            if (Parameters != null && Parameters.Count > 0) { stringBuilder.AppendLine($"\tParameters{SWSerializer.Serialize(Parameters)}"); }
            if (Headers != null && Headers.Count > 0) { stringBuilder.AppendLine($"\tHeaders{SWSerializer.Serialize(Headers)}"); }

            if (WebHeaderCollection != null && WebHeaderCollection.Count > 0) { stringBuilder.AppendLine($"\tWebHeaderCollection{SWSerializer.Serialize(WebHeaderCollection)}"); }

            // The exception comes last; its ToString output includes the message, any inner
            // exceptions and the stack trace.
            if (Exception != null) { stringBuilder.AppendLine($"\tException.ToString(): {Exception.ToString()}"); }
            return stringBuilder.ToString();
        }
    }
}
