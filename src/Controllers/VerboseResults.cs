/*
 * The shapes the API answers with. Each has a success flag and error text, plus untyped data and a
 * redirect, typed data, or a job's Result. The two exceptions mark unauthorized and invalid
 * requests, which CmsApiControllerBase answers with 401 and 400.
 */
namespace QuaraNo.Cms.Controllers
{
    public abstract class VerboseResultBase
    {
        public bool Succes { get; set; }

        public string Error { get; set; }
    }

    public class VerboseResponseResult : VerboseResultBase
    {
        public object Data { get; set; }

        public string Redirect { get; set; }
    }

    public class VerboseResponseResult<T> : VerboseResultBase
    {
        public T Data { get; set; }
    }

    /// <summary>
    /// A job's result: the execute listener keeps Result as the job's output.
    /// </summary>
    public class VerboseResult<T> : VerboseResultBase
    {
        public T Result { get; set; }
    }

    public class NotAuthorizedException : Exception
    {
    }

    public class InvalidRequestException : Exception
    {
    }
}
