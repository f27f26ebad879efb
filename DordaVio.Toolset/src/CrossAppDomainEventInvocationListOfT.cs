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
  public class CrossAppDomainEventInvocationList<TEventArgs>
    where TEventArgs : EventArgs
  {
    /// <summary>
    /// Null means unsynchronised use: the caller must then serialise calls to AddHandler,
    /// RemoveHandler and RaiseEvent.
    /// </summary>
    private readonly object m_syncLock;
    private event EventHandler<TEventArgs> m_invocationList;
    /// <summary>
    /// Reference count of handlers per RealProxy. The shared ClientSponsor is registered on a
    /// proxy's lease when its count goes from 0 to 1 and unregistered when it goes from 1 to 0.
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
    /// <param name="syncLock">An object that will be used to synchronise access to the list</param>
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
    public void AddHandler(EventHandler<TEventArgs> handler)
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

    private void AddHandlerCore(EventHandler<TEventArgs> handler)
    {
      // The handler joins the invocation list whether or not its target is remote; only proxy
      // targets are tracked below.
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
          // A remote object that returns no lease has an unlimited lifetime and needs no sponsor.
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
    public void RemoveHandler(EventHandler<TEventArgs> handler)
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

    private void RemoveHandlerCore(EventHandler<TEventArgs> handler)
    {
      m_invocationList -= handler;

      object target = handler.Target;

      if (RemotingServices.IsTransparentProxy(target))
      {
        RealProxy realProxy = RemotingServices.GetRealProxy(target);
        int sponserCount;

        // An untracked proxy, for example one whose handler was removed twice, leaves the count
        // dictionary untouched.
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
    public void RaiseEvent(object sender, TEventArgs args)
    {
      if (m_syncLock != null)
      {
        EventHandler<TEventArgs> invocationList;

        lock (m_syncLock)
        {
          // Snapshot of the immutable delegate taken under the lock; invoking it outside the lock
          // keeps slow or remote handlers from blocking Add and Remove calls on other threads.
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
