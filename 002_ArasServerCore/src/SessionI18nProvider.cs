/*
 * Holds the session i18n context in a static AsyncLocal, so each async flow sees the value set
 * within it or in its parent flow; Set rejects null.
 */
using Aras.Server.Core.Abstractions.Internal;
using System;
using System.Threading;

namespace Aras.Server.Core
{
  internal class SessionI18nProvider : ISessionI18nProvider, ISessionI18nSetter
  {
    private static readonly AsyncLocal<ISessionI18nContext> Context = new AsyncLocal<ISessionI18nContext>();

    public ISessionI18nContext GetSessionI18nContext()
    {
      return Context.Value;
    }

    public void Set(ISessionI18nContext context)
    {
      Context.Value = context ?? throw new ArgumentNullException(nameof(context));
    }
  }
}
