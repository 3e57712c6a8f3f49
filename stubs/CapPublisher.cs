// Stand-in for the message bus publisher VelraTro.CAP.ICapPublisher. The bus and the system that
// stores the sync results are not here, so each message is only logged with its name and JSON.
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Threading.Tasks;

namespace VelraTro.CAP
{
    /// <summary>
    /// Publishes messages to the bus.
    /// </summary>
    public interface ICapPublisher
    {
        Task PublishAsync<T>(string name, T content);
    }

    /// <summary>
    /// Logs each published message instead of sending it.
    /// </summary>
    public class CapPublisher : ICapPublisher
    {
        private readonly ILogger _logger;

        public CapPublisher(ILogger<CapPublisher> logger)
        {
            _logger = logger;
        }

        public Task PublishAsync<T>(string name, T content)
        {
            _logger.LogInformation("Published {Name}: {Content}", name, JsonConvert.SerializeObject(content));
            return Task.CompletedTask;
        }
    }
}
