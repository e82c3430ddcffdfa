/*
 * Copies the incoming ASP.NET request cookies into a System.Net CookieCollection. This happens
 * only when the host is a name rather than an IPv4-style address and an SMSESSION cookie is
 * present; otherwise the collection comes back empty.
 */
namespace Aras.Utils
{
    using System;
    using System.Net;
    using System.Text.RegularExpressions;
    using System.Web;

    internal static class HttpUtilities
    {
        internal static CookieCollection GetCookieCollectionFromRequest(HttpRequestBase request, bool ignoreAspSession = false)
        {
            var netCookieCol = new CookieCollection();
            var webCookieCol = request.Cookies;
            if (!IsHostIP(request.Url.Host))
            {
                if (HasSmsessionCookie(webCookieCol))
                {
                    for (var i = 0; i < webCookieCol.Count; i++)
                    {
                        var webCookie = webCookieCol.Get(i);

                        // skip ASP.NET_SessionId if flag is raised
                        if (ignoreAspSession && webCookie.Name == "ASP.NET_SessionId")
                            continue;

                        // Cookies are copied only when the host has a dot after its first
                        // character, so a single-label host such as localhost yields no cookies.
                        if (request.Url.Host.IndexOf(".", StringComparison.Ordinal) > 0)
                        {
                            var netCookie = new Cookie();
                            // The domain is the host from its first dot on, e.g. app.corp.local
                            // becomes .corp.local, so the cookie applies to sibling hosts under
                            // that suffix.
                            netCookie.Domain = request.Url.Host.Remove(0, request.Url.Host.IndexOf(".", StringComparison.Ordinal));
                            netCookie.Expires = webCookie.Expires;
                            netCookie.Name = webCookie.Name;
                            netCookie.Path = webCookie.Path;
                            netCookie.Secure = webCookie.Secure;
                            netCookie.Value = webCookie.Value;
                            netCookieCol.Add(netCookie);
                        }
                    }
                }
            }
            return netCookieCol;
        }


        private static bool IsHostIP(string host)
        {
            // The pattern is unanchored: it is true whenever four dot-separated groups of one to
            // three digits appear anywhere in the host, such as 10.0.0.1.
            var regex = new Regex(@"[\d]{1,3}\.[\d]{1,3}\.[\d]{1,3}\.[\d]{1,3}");
            return regex.IsMatch(host);
        }

        private static bool HasSmsessionCookie(HttpCookieCollection cookieCollection)
        {
            for (var i = 0; i < cookieCollection.Count; i++)
            {
                // The name comparison is exact and case-sensitive.
                if (cookieCollection[i].Name == "SMSESSION")
                    return true;
            }
            return false;
        }
    }
}
