using System;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Remoting.Proxies;

namespace DordaVio.Toolset
{
  /// <summary>
  /// This class is used to maintain a list of cross app domain event handler invocations.
  /// </summary>
  public class CrossAppDomainEventInvocationList
  {
    /// <summary>
    /// When null, no method takes a lock, so the caller must keep all calls to one thread or lock
    /// around them itself.
    /// </summary>
    private readonly object m_syncLock;
    private event EventHandler m_invocationList;
    /// <summary>
    /// Counts handlers added per remote proxy. The sponsor is registered on the first handler for a
    /// proxy and unregistered only when the count falls back to zero, so adding two handlers for
    /// one proxy and removing one leaves the lease sponsored.
    /// </summary>
    private readonly IDictionary<RealProxy, int> m_sponserIds = new Dictionary<RealProxy, int>();
    private readonly ISponsor m_sponsor = new ClientSponsor();

    /// <summary>
    /// Instantiate a new EventInvocationList class.
    /// </summary>
    public CrossAppDomainEventInvocationList()
    {
    }

    /// <summary>
    /// Instantiate a new EventInvocationList class.
    /// </summary>
    /// <param name="syncLock">An object that is used to synchronise access to the list</param>
    public CrossAppDomainEventInvocationList(object syncLock)
    {
      m_syncLock = syncLock;
    }

    /// <summary>
    /// Add an event handler invocation to the list.  If the object that the invocation is against
    /// is a remote (transparent proxy) object then the handler needs to keep track of which objects
    /// are added so it can renew the lifetime (with ISponsor) of the client sponsor when the proxy is in use.
    /// </summary>
    /// <param name="handler">The invocation of the event handler being added</param>
    public void AddHandler(EventHandler handler)
    {
      if (m_syncLock != null)
      {
        lock (m_syncLock)
        {
          AddHandlerCore(handler);
        }
      }
      else
      {
        AddHandlerCore(handler);
      }
    }

    private void AddHandlerCore(EventHandler handler)
    {
      // A static handler has a null Target, which is not a transparent proxy, so it gets no lease
      // sponsorship.
      m_invocationList += handler;

      // If the event invocation target is a proxy, add a sponsor to the event target
      //   proxy to allow proxy renewal as long as the event invocation is live.
      object target = handler.Target;

      if (RemotingServices.IsTransparentProxy(target))
      {
        RealProxy realProxy = RemotingServices.GetRealProxy(target);
        int sponserCount;

        if (m_sponserIds.TryGetValue(realProxy, out sponserCount))
        {
          sponserCount++;
          m_sponserIds[realProxy] = sponserCount;
        }
        else
        {
          m_sponserIds.Add(realProxy, 1);
          // GetLifetimeService yields no ILease for an object with an unlimited lifetime, so there
          // is nothing to sponsor.
          var lease = (target as MarshalByRefObject).GetLifetimeService() as ILease;

          if (lease != null)
          {
            lease.Register(m_sponsor);
          }
        }
      }
    }

    /// <summary>
    /// Remove an event handler invocation from the list.
    /// </summary>
    /// <param name="handler">The invocation of the event handler being removed</param>
    public void RemoveHandler(EventHandler handler)
    {
      if (m_syncLock != null)
      {
        lock (m_syncLock)
        {
          RemoveHandlerCore(handler);
        }
      }
      else
      {
        RemoveHandlerCore(handler);
      }
    }

    private void RemoveHandlerCore(EventHandler handler)
    {
      m_invocationList -= handler;

      object target = handler.Target;

      if (RemotingServices.IsTransparentProxy(target))
      {
        RealProxy realProxy = RemotingServices.GetRealProxy(target);
        int sponserCount;

        // Removing a handler whose proxy was never counted changes only the invocation list.
        if (m_sponserIds.TryGetValue(realProxy, out sponserCount))
        {
          if (sponserCount > 1)
          {
            m_sponserIds[realProxy] = sponserCount - 1;
          }
          else
          {
            m_sponserIds.Remove(realProxy);
            var lease = (target as MarshalByRefObject).GetLifetimeService() as ILease;

            if (lease != null)
            {
              lease.Unregister(m_sponsor);
            }
          }
        }
      }
    }

    /// <summary>
    /// Raise the event, invoking all the handlers, but protect the invocation list
    /// with a lock.
    /// </summary>
    public void RaiseEvent(object sender, EventArgs args)
    {
      if (m_syncLock != null)
      {
        EventHandler invocationList;

        lock (m_syncLock)
        {
          // The delegate is copied under the lock and invoked outside it. Delegates are immutable,
          // so handlers added or removed during the raise don't change this snapshot, and a
          // handler can call AddHandler or RemoveHandler without waiting on the lock.
          invocationList = m_invocationList;
        }

        if (invocationList != null)
        {
          invocationList(sender, args);
        }
      }
      else
      {
        if (m_invocationList != null)
        {
          m_invocationList(sender, args);
        }
      }
    }
  }
}
