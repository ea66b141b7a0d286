/*
 * Persisted activity record naming the background service type to run, its input, and the result
 * stored after execution.
 */
using System;
using QuaraNo.Cms.Activities;
using QuaraNo.Orm;

namespace QuaraNo.Cms.ApiService
{
    [ActivityLabel("ApiServicesExecute")]
    public class ApiServicesExecuteActivity : ActivityBase<ApiServicesExecuteActivity>
    {
        public Type ServiceType { get; set; }

        public object Input { get; set; }

        public object Output { get; set; }

    }
}
