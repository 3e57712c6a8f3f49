// Stand-in for the shared cache Microsoft.Extensions.Caching.ICache: it hands every call on to the
// in-process IMemoryCache.
using Microsoft.Extensions.Caching.Memory;
using System.Threading.Tasks;

namespace Microsoft.Extensions.Caching
{
    /// <summary>
    /// A cache of values by key.
    /// </summary>
    public interface ICache
    {
        Task<T> RetrieveAsync<T>(string key);

        Task StoreAsync<T>(string key, T value);
    }

    /// <summary>
    /// Keeps the values in the memory cache.
    /// </summary>
    public class Cache : ICache
    {
        private readonly IMemoryCache _memoryCache;

        public Cache(IMemoryCache memoryCache)
        {
            _memoryCache = memoryCache;
        }

        public Task<T> RetrieveAsync<T>(string key)
        {
            return Task.FromResult(_memoryCache.TryGetValue(key, out T value) ? value : default);
        }

        public Task StoreAsync<T>(string key, T value)
        {
            _memoryCache.Set(key, value);
            return Task.CompletedTask;
        }
    }
}
