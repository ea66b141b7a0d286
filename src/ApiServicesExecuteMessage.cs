/*
 * Queue message identifying, by key, the activity the listener should execute.
 */
namespace QuaraNo.Cms.ApiService
{
    public class ApiServicesExecuteMessage
    {
        public uint? FkActivity { get; set; }
    }
}
