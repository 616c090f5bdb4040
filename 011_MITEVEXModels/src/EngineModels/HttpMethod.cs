namespace MITEVEX.Models.EngineModels
{
    public enum HttpMethod
    {
        /// <summary>
        /// GET is zero, so an unset value means GET rather than none.
        /// </summary>
        GET = 0,
        POST = 1,
        PUT = 2,
        DELETE = 3
    }
}
