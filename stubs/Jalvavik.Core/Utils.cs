// Stand-in for the maker's Jalvavik.Core and Jalvavik.Api.Auth.Tokens utilities (not to be had).
using System.Reflection;
using System.Security.Cryptography;

namespace Jalvavik.Core.Utils
{
    public static class ActivatorUtils
    {
        /// <summary>Creates a <typeparamref name="T"/> through a constructor whose parameters all have defaults.</summary>
        public static T CreateInstanceWithDefaultParams<T>()
        {
            var constructor = typeof(T).GetConstructors()
                .Where(x => x.GetParameters().All(p => p.HasDefaultValue))
                .OrderBy(x => x.GetParameters().Length)
                .FirstOrDefault() ?? throw new MissingMethodException(typeof(T).FullName, ConstructorInfo.ConstructorName);
            return (T)constructor.Invoke(constructor.GetParameters().Select(x => x.DefaultValue).ToArray());
        }
    }
}

namespace Jalvavik.Api.Auth.Tokens
{
    public static class TokensUtil
    {
        /// <summary>A cryptographically random, URL-safe string of <paramref name="length"/> characters.</summary>
        public static string GenerateRandomString(int length)
            => RandomNumberGenerator.GetString("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-_", length);
    }
}
