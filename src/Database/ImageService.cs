using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Catel.IoC;
using NetExamClient.Service;
using NetExamClient.Settings;
using NLog;

namespace NetExamClient.Database
{
    /// <summary>
    ///     Кэш изображений вопросов, заполняемый с сервера
    /// </summary>
    public class ImageService
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        public static ImageService Instance { get; } = new ImageService();

        private readonly ConcurrentDictionary<Guid, byte[]> _cache = new ConcurrentDictionary<Guid, byte[]>();

        /// <summary>
        /// Fetches from the server the images of these ids that are not cached yet.
        /// </summary>
        public Task Caching(IEnumerable<Guid> imageIds)
        {
            var missing = imageIds.Where(id => id != Guid.Empty && !_cache.ContainsKey(id)).Distinct().ToArray();
            return Task.Run(() =>
            {
                if (missing.Length == 0) return;
                var settings = ServiceLocator.Default.ResolveType<IServiceSettings>();
                using (var client = new NetExamServiceClient(SrvClient.ServiceAddress(settings), null, settings))
                {
                    foreach (var image in client.GetImage(missing, false))
                        _cache[image.ID] = image.Data;
                }
            });
        }

        /// <summary>
        /// The image's bytes, fetched first when not cached; null when the server has none.
        /// </summary>
        public byte[] GetImage(Guid imageId)
        {
            try
            {
                if (!_cache.ContainsKey(imageId)) Caching(new[] {imageId}).Wait();
            }
            catch (AggregateException e)
            {
                Logger.Error(e);
            }
            return _cache.TryGetValue(imageId, out var data) ? data : null;
        }

        public Task ClearCache() => Task.Run(() => _cache.Clear());
    }
}
