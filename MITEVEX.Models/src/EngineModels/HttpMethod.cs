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
        DELETE = 3,

        // Names other parts of the program give these values, and values only they use.
        Post = POST,
        Get = GET,
        Put = PUT,
        Delete = DELETE
    }
}
