/*
 * Wraps an identity id, made either directly from an id or by looking up a name in the identity
 * cache. The name-only overload takes the cache from the current request's services, so Configure
 * must have supplied an accessor first.
 */
using System;
using Aras.Server.Core;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Aras.Server.Security
{
    public class Identity
    {
        /// <summary>
        /// Static and shared by every call; it is set only by Configure.
        /// </summary>
        private static IHttpContextAccessor _contextAccessor;

        private Identity(string id)
        {
            // A null id is rejected, so Id is never null.
            Id = id ?? throw new ArgumentNullException(nameof(id));
        }

        public string Id { get; }

        public static Identity GetById(string id)
        {
            return new Identity(id);
        }

        public static Identity GetByName(string name)
        {
            // The identity cache is resolved anew from the current request's service provider on
            // each call.
            var cache = _contextAccessor.HttpContext.RequestServices.GetService<ICacheIdentity>();
            return GetByName(name, cache);
        }

        public static Identity GetByName(string name, ICachePublicAPI cache)
        {
            throw new NotImplementedException();
        }

        internal static Identity GetByName(string name, ICacheIdentity cacheIdentity)
        {
            // The new Identity takes the Id of the cached identity info found by name.
            return new Identity(cacheIdentity.GetIdentityInfo(CriteriaType.Name, name, true).Id);
        }

        internal static void Configure(IHttpContextAccessor contextAccessor)
        {
            _contextAccessor = contextAccessor;
        }
    }
}
