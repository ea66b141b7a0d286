/*
 * Consumes broker messages that each name an ApiServicesExecuteActivity. Process loads that
 * activity, opens a DI scope and a request context running as the activity's account, then lets
 * HandleActivity resolve and run the service. It records the outcome on the activity, either
 * Progress 100 with Output or Progress -1 with Error, and saves it whether the run succeeds or
 * throws. Push is the producer side: it publishes a message through this listener's own broker.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System.Threading;
using System;
using QuaraNo.Common.MessageBroker;
using QuaraNo.Common.MessageBroker.Listener;
using QuaraNo.Cms.Activities;
using QuaraNo.Cms.Controllers;
using QuaraNo.Cms.Requests;
using System.Reflection;

namespace QuaraNo.Cms.ApiService
{
    public class ApiServicesExecuteMessageListener : MessageBrokerListenerBase<ApiServicesExecuteMessage>
    {
        public readonly ICmsActivitiesService CmsActivitieService;

        public readonly IServiceScopeFactory ServiceScopeFactory;

        public readonly IHostApplicationLifetime ApplicationLifetime;

        public ApiServicesExecuteMessageListener(
            IMessageBroker broker,
            IHostApplicationLifetime applicationLifetime,
            ICmsActivitiesService activitiesService,
            IServiceScopeFactory serviceScopeFactory) : base(broker)
        {
            CmsActivitieService = activitiesService;

            ServiceScopeFactory = serviceScopeFactory;

            ApplicationLifetime = applicationLifetime;

            // Routes every received message to Process.
            onMessage = Process;
        }

        /// <summary>
        /// Reads a "Result" property by reflection, and only from generic result types; a null
        /// result, a non-generic type or a missing property all yield null.
        /// </summary>
        protected virtual object GetResultFromGenericResultModel(VerboseResultBase result)
        {
            if (result != null)
            {
                var type = result.GetType();
                if (type.IsGenericType)
                {
                    // Get the PropertyInfo for the 'Result' property
                    var propertyInfo = type.GetProperty("Result");

                    if (propertyInfo != null && propertyInfo.CanRead)
                    {
                        // Get the value of the 'Result' property
                        return propertyInfo.GetValue(result);
                    }
                }
            }

            return null;
        }

        public virtual void Process(ApiServicesExecuteMessage message)
        {
            var activity = CmsActivitieService.FetchById<ApiServicesExecuteActivity>(message.FkActivity);

            using (var scope = ServiceScopeFactory.CreateScope())
            {
                CmsRequestContext executeRequest = null;
                CmsRequestContext localRequest = null;

                try
                {
                    // A system-account context is created first so its stack can push a second
                    // context running as the activity's account, under which the service executes.
                    executeRequest = scope.CreateLocalRequestSystemAccountContext();
                    localRequest = executeRequest.Stack.CreateLocalRequestContext(activity.Account);

                    var result = HandleActivity(localRequest, ApplicationLifetime.ApplicationStopping, activity);

                    if (result.Succes)
                    {
                        activity.Progress = 100;
                        // Input is cleared once the run succeeds, so only the output stays on the
                        // saved activity.
                        activity.Input = null;
                        activity.Output = GetResultFromGenericResultModel(result);
                    }
                    else
                    {
                        activity.Progress = -1;
                        activity.Error = result.Error;
                    }
                }
                catch (Exception ex)
                {
                    activity.Progress = -1;
                    activity.Error = ex.Message;
                    // The activity is marked failed before rethrowing; the finally block still
                    // saves it, and the broker listener sees the exception.
                    throw;
                }
                finally
                {
                    // Any Progress other than 100 or -1 is forced to failure, so a saved activity
                    // never looks unfinished.
                    if (activity.Progress != 100 && activity.Progress != -1)
                    {
                        activity.Progress = -1;
                        activity.Error = "Activity state not set after execution";
                    }

                    // Saves through the account context when it was created, otherwise through the
                    // system context.
                    activity.Save(localRequest ?? executeRequest);

                    // Contexts are disposed in reverse order of creation, the pushed account
                    // context before the system one.
                    localRequest?.Dispose();

                    executeRequest?.Dispose();
                }
            }
        }

        protected virtual VerboseResultBase HandleActivity(CmsRequestContext requestContext, CancellationToken cancellationToken, ApiServicesExecuteActivity activity)
        {
            var t = activity.ServiceType ?? throw new Exception("ServiceType is missing");

            // A service registered in DI is preferred; otherwise Activator needs a public
            // parameterless constructor and throws without one.
            var service = requestContext.GetService(t);

            if (service == null)
                service = Activator.CreateInstance(t);

            var backgroundService = service as IApiServiceBackgroundService ?? throw new Exception("ServiceType can't be instantiated");

            // ApplicationStopping is passed as the token, so services can stop when the host shuts
            // down.
            return backgroundService.Execute(requestContext, activity.Input, cancellationToken);
        }

        public static void Push(CmsRequestContext requestContext, ApiServicesExecuteMessage message)
        {
            // The message is published on the broker held by the listener resolved from this
            // request's services, and that listener later runs Process.
            var messageBrokerListener = requestContext.GetService<ApiServicesExecuteMessageListener>();

            messageBrokerListener.MessageBroker.Publish(message);
        }
    }
}
