/*
 * Marks a class with an optional label; ApiServiceExecuteService uses that label as the service's
 * index key and OAuth scope name.
 */
using System;

namespace QuaraNo.Cms.ApiService
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ApiServiceBackgroundServiceAttribute : Attribute
    {
        public ApiServiceBackgroundServiceAttribute()
        {
        }

        public ApiServiceBackgroundServiceAttribute(string label)
        {
            Label = label;
        }

        public string Label { get; set; }
    }
}
