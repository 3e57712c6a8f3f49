using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using VelraTro.CAP;
using VelraTro.Security.Model;

namespace VelraTro.Security.Upstream
{
    /// <summary>
    /// Names the real-name platform that a provider pushes to.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ProviderAttribute : Attribute
    {
        public ProviderAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    /// <summary>
    /// A provider that pushes projects, personnel and attendance to an outside real-name platform.
    /// </summary>
    public abstract class BaseRealNameService
    {
        private readonly ICapPublisher _capPublisher;

        protected BaseRealNameService(ICapPublisher capPublisher, IWebHostEnvironment env, ILoggerFactory loggerFactory)
        {
            _capPublisher = capPublisher;
        }

        public abstract Task<bool> PushProjectAsync(IEnumerable<PushProjectRequest> pushProjectRequests, AuthInfo auth);

        public abstract Task<bool> PushPersonnelAsync(IEnumerable<PushPersonnelRequest> request, AuthInfo auth);

        public abstract Task<bool> PushAttendAsync(AttendanceItem item, AuthInfo auth);

        /// <summary>
        /// Publishes a push's result with the record it belongs to, for the system that owns the
        /// record; the message is named after the record's type.
        /// </summary>
        protected Task SyncWriteResult<T>(UpstreamResult result, T entity)
        {
            return _capPublisher.PublishAsync($"Upstream.SyncResult.{typeof(T).Name}", new { Result = result, Entity = entity });
        }
    }
}
