using PriraTor.Connectors.Sdk.Core;
using System;
using System.Collections.Generic;
using System.Threading;

namespace PriraTor.Connectors.WorkSite.Library
{
  /// <summary>
  /// Bounded pool of WorkSite sessions; the semaphore caps concurrent checkouts at size, the list
  /// holds idle and busy sessions.
  /// </summary>
  internal class ConnectionPool: IDisposable
  {
    private readonly IList<PooledConnection> _connections;
    private readonly int                     _size;
    private readonly object                  _locker;
    private readonly Semaphore               _sync;
    private          bool                    _isDisposed;

    /// <summary>
    /// Creates a new instance
    /// </summary>
    /// <param name="size">Pool size</param>
    public ConnectionPool(int size)
    {
      _connections = new List<PooledConnection>();
      _size = size;
      _locker = new object();
      // Starts with all size slots free; each Acquire takes one and each Release or failed Acquire
      // gives one back.
      _sync = new Semaphore(_size, _size);
    }
    

    /// <summary>
    /// Acquires a connection
    /// </summary>
    /// <returns>Connection instance</returns>
    public IPooledConnection Acquire(IContextBase context, ConnectParameters parameters)
    {
      if (IsDisposed) throw new ObjectDisposedException("Connection pool is disposed");

      // Blocks with no timeout until a slot is free, before taking the lock so waiting callers do
      // not hold it.
      _sync.WaitOne();

      try
      {
        lock (_locker)
        {
          // Expired or dropped idle sessions are purged first so they are never handed out.
          CleanupConnections(context);

          PooledConnection connection;

          if (SelectAvailableConnection(parameters, out connection))
          {
            connection.IsInUse = true;
            connection.Instance.Logger = context;

            IManage.IManSession session = connection.Instance.SessionInfo;
            context.LogDebugMessage(LogLevel.LOG_DATA, "Using existing connection: Server=" + session.ServerName + " UserID=" + session.UserID);

            return connection;
          }

          // The list can hold idle sessions with other login details; one idle session is closed
          // to make room.
          if (_connections.Count >= _size)
          {
            if (DropNextInactiveConnection() == false)
            {
              throw new Exception("Connection Pool has no available connections");
            }
          }

          // _size --> defines how many connections you can have Open / Used (connected and IsInUse is set to true), 
          // all the other connection,that reach the _size > has to wait until is realease and created again and check 
          // if we can use the connection already opened that is now closed.

          connection = PooledConnection.Create(context, this, parameters);
          connection.IsInUse = true;
          _connections.Add(connection);

          context.LogDebugMessage(LogLevel.LOG_DATA, String.Format("Added new connection. Count={0}", _connections.Count));

          return connection;
        }
      }
      catch
      {
        // Any failure, including a failed connect, returns the slot so the pool does not shrink
        // permanently.
        _sync.Release();
        throw;
      }
    }

    /// <summary>
    /// Cleans up an instance
    /// </summary>
    /// <param name="connection">Connection instance</param>
    public void Release(PooledConnection connection)
    {
      // Only closed connections leave the list; open ones stay for reuse.
      if (connection.IsDisposed)
      {
        lock (_locker)
        {
          _connections.Remove(connection);
        }
      }

      connection.IsInUse = false;
      _sync.Release();
    }

    /// <summary>
    /// Takes the first idle session whose parameters are equal; first match wins, and it is marked
    /// in use at once.
    /// </summary>
    private bool SelectAvailableConnection(ConnectParameters connection_parameters, out PooledConnection connection)
    {
      foreach (PooledConnection existing_connection in _connections)
      {   
        if (existing_connection.IsInUse == false && connection_parameters.Equals(existing_connection.Parameters))
        {
          connection = existing_connection;
          connection.IsInUse = true;
          return true;
        }
      }

      connection = null;
      return false;
    }

    private bool DropNextInactiveConnection()
    {
      // Iterates a copy because the list is changed inside the loop.
      List<PooledConnection> connections_to_remove = new List<PooledConnection>(_connections);
      foreach (PooledConnection connection in connections_to_remove)
      {
        if (connection.IsInUse == false)
        {
          connection.Close();
          _connections.Remove(connection);
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Safe to call from Acquire while already holding the lock, as Monitor locks are reentrant.
    /// </summary>
    public void CleanupConnections(IContextBase context)
    {
      lock (_locker)
      {
        // Dispose connections that have expired

        List<PooledConnection> connections_to_remove = new List<PooledConnection>(_connections);

        foreach (PooledConnection connection in connections_to_remove)
        {
          if (connection.IsInUse == false)  // never dispose connections currently in use
          {
            // Determine if connection is expired and should be disposed
            bool keep_connection = true;
            try
            {
              // Context is set before the checks so any logging from the client goes to this
              // caller.
              connection.Context = context;
              // active check...
              if (connection.IsDisposed || DateTime.Now > connection.ExpiresAt)
              {
                keep_connection = false;
              }
              else if (connection.Instance.IsConnected == false)
              {
                keep_connection = false;
              }
            }
            catch (Exception e)
            {
              // A session whose check fails is dropped rather than handed out again.
              keep_connection = false;
              context.LogException(LogLevel.Error, e, false);
            }

            if (keep_connection == false)
            {
              try
              {
                // Removed from the list before Close so a throwing Close still leaves the list
                // consistent.
                _connections.Remove(connection);
                context.LogDebugMessage(LogLevel.LOG_DATA, String.Format("Removed connection. Count={0}", _connections.Count));
                connection.Close();
              }
              catch (Exception e)
              {
                context.LogException(LogLevel.Error, e, false);
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Gets a value indicating that object was already disposed
    /// </summary>
    public bool IsDisposed
    {
      get { return _isDisposed; }
    }

    /// <summary>
    /// Disposes object
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (!_isDisposed)
      {
        _isDisposed = true;

        if (disposing)
        {
          // Each item's Dispose sees the pool as disposed and closes its session instead of
          // releasing it.
          foreach (PooledConnection item in _connections)
            try { item.Dispose(); } catch { }
          _sync.Dispose();
        }
      }
    }

    /// <summary>
    /// Disposes object
    /// </summary>
    public void Dispose()
    {
      Dispose(true);
    }
  }
}
