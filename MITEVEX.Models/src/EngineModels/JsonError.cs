/*
 * Pairs a JSON string with the query parameters and exception tied to it; each instance gets a new
 * Guid Id.
 */
namespace MITEVEX.Models.EngineModels;

public record JsonError
{
    public Guid Id { get; } = Guid.NewGuid();
    public QueryParametersLite Qp { get; set; }
    public string Json { get; set; }
    public Exception Ex { get; set; }

    public JsonError(QueryParametersLite qp, string json, Exception ex)
    {
        Qp   = qp;
        Json = json;
        Ex   = ex;
    }
}
