// Stand-in for the maker's Jalvavik.Api.Core framework (not to be had): response envelopes, the keyed
// memory cache, controller and service registration.
using System.Reflection;
using Jalvavik.Api.Core.Enums;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;

namespace Jalvavik.Api.Core.Abstract
{
    public abstract class BaseApiResponseDto;
}

namespace Jalvavik.Api.Core.Exceptions
{
    public class ApiFatalException(string message) : Exception(message);
}

namespace Jalvavik.Api.Core.Enums
{
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter<ResponseErrorCode>))]
    public enum ResponseErrorCode
    {
        Success,
        Unauthorized,
        Forbidden,
        NotFound
    }
}

namespace Jalvavik.Api.Core.Response
{
    public interface IApiResponseMessage
    {
        ResponseErrorCode Code { get; }
    }

    public interface IApiResponse<out T> : IApiResponseMessage
    {
        T Data { get; }
    }

    public interface IApiListResponse<out T> : IApiResponseMessage
    {
        IReadOnlyCollection<T> Items { get; }
    }
}

namespace Jalvavik.Api.Core.Response.Factory
{
    public static class ApiResponseFactory
    {
        private record Message(ResponseErrorCode Code) : IApiResponseMessage;

        private record Single<T>(ResponseErrorCode Code, T Data) : IApiResponse<T>;

        private record ListMessage<T>(ResponseErrorCode Code, IReadOnlyCollection<T> Items) : IApiListResponse<T>;

        public static IApiResponseMessage Create(ResponseErrorCode code) => new Message(code);

        public static IApiResponse<T> Create<T>(ResponseErrorCode code, T data) => new Single<T>(code, data);

        public static IApiListResponse<T> CreateListResponse<T>(ResponseErrorCode code, IReadOnlyCollection<T> items)
            => new ListMessage<T>(code, items);

        /// <summary>The response as an action result whose HTTP status follows its code.</summary>
        public static IActionResult AsActionResult(this IApiResponseMessage response)
            => new ObjectResult(response)
            {
                StatusCode = response.Code switch
                {
                    ResponseErrorCode.Success => StatusCodes.Status200OK,
                    ResponseErrorCode.Unauthorized => StatusCodes.Status401Unauthorized,
                    ResponseErrorCode.Forbidden => StatusCodes.Status403Forbidden,
                    _ => StatusCodes.Status404NotFound
                }
            };
    }
}

namespace Jalvavik.Api.Core.Cache
{
    public interface IApiMemoryCache<in TKey, TValue> where TKey : notnull where TValue : class
    {
        TValue? Get(TKey key);

        void Set(TKey key, TValue value);

        void Remove(TKey key);
    }

    public class ApiMemoryCacheOptions
    {
        public string CacheName { get; set; } = string.Empty;

        public int DataExpirationSeconds { get; set; }
    }

    public static class ApiMemoryCacheServiceCollectionExtensions
    {
        /// <summary>Registers a cache, keyed by its <c>CacheName</c>, whose entries leave after <c>DataExpirationSeconds</c>.</summary>
        public static IServiceCollection AddApiMemoryCacheSupport<TKey, TValue>(this IServiceCollection services,
            Action<ApiMemoryCacheOptions> configure) where TKey : notnull where TValue : class
        {
            var options = new ApiMemoryCacheOptions();
            configure(options);
            services.AddKeyedSingleton<IApiMemoryCache<TKey, TValue>>(options.CacheName,
                (_, _) => new ApiMemoryCache<TKey, TValue>(TimeSpan.FromSeconds(options.DataExpirationSeconds)));
            return services;
        }
    }

    internal sealed class ApiMemoryCache<TKey, TValue>(TimeSpan expiration) : IApiMemoryCache<TKey, TValue>, IDisposable
        where TKey : notnull where TValue : class
    {
        private readonly MemoryCache _cache = new(new MemoryCacheOptions());

        public TValue? Get(TKey key) => _cache.Get<TValue>(key);

        public void Set(TKey key, TValue value) => _cache.Set(key, value, expiration);

        public void Remove(TKey key) => _cache.Remove(key);

        public void Dispose() => _cache.Dispose();
    }
}

namespace Jalvavik.Api.Core.Controllers
{
    public static class ControllerServiceCollectionExtensions
    {
        /// <summary>Has MVC serve <typeparamref name="T"/>, wherever its assembly stands.</summary>
        public static IServiceCollection RegisterController<T>(this IServiceCollection services) where T : ControllerBase
        {
            services.AddControllers().ConfigureApplicationPartManager(manager =>
                manager.ApplicationParts.Add(new ControllerTypePart(typeof(T))));
            return services;
        }

        private sealed class ControllerTypePart(Type type) : ApplicationPart, IApplicationPartTypeProvider
        {
            public override string Name => type.FullName!;

            public IEnumerable<TypeInfo> Types => [type.GetTypeInfo()];
        }
    }
}

namespace Jalvavik.Api.Core.Dependency
{
    public static class ServiceConfiguratorServiceCollectionExtensions
    {
        public static IServiceCollection AddScopedServiceConfigurator<TService, TImplementation>(this IServiceCollection services)
            where TService : class where TImplementation : class, TService
            => services.AddScoped<TService, TImplementation>();
    }
}
