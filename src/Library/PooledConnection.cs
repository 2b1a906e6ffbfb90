/*
 * Wraps a connected WorkSiteClient with the parameters used to open it, a fixed expiry time and an
 * in-use flag, so that a ConnectionPool can hand it out and reuse it. Create opens the client and
 * builds the wrapper. Dispose hands the wrapper back to its pool, while Close disposes the client
 * itself. After Close, Instance and Parameters throw ObjectDisposedException, and the pool checks
 * IsDisposed to drop the entry.
 */
using PriraTor.Connectors.Sdk.Core;
using System;

namespace PriraTor.Connectors.WorkSite.Library
{
  internal class PooledConnection : IPooledConnection, IDisposable
  {
    private readonly ConnectionPool _pool;
    private readonly WorkSiteClient _connection;
    private readonly ConnectParameters _parameters;
    private readonly DateTime _createdAt, _expiresAt;
    private IContextBase _context;
    private bool _isDisposed;

    public PooledConnection(IContextBase context, ConnectionPool pool, WorkSiteClient connection, ConnectParameters parameters)
    {
      if (pool == null) throw new ArgumentNullException("pool");
      if (connection == null) throw new ArgumentNullException("connection");
      if (parameters == null) throw new ArgumentNullException("parameters");

      _pool = pool;
      _connection = connection;
      _parameters = parameters;
      _createdAt = DateTime.Now;
      // The lifetime is fixed when the wrapper is built. A connection created at time T expires at
      // T plus 15 minutes, and after that the pool's CleanupConnections removes it once it is
      // idle.
      _expiresAt = _createdAt.AddMinutes(15);

      Context = context;
    }
   

    #region static

    public static PooledConnection Create(IContextBase context, ConnectionPool pool, ConnectParameters parameters)
    {
      if (pool == null) throw new ArgumentNullException("pool");
      if (parameters == null) throw new ArgumentNullException("parameters");
      
      WorkSiteClient client = new WorkSiteClient(context, true /*batchmode*/);
      string returned_error;
      if (client.Connect(parameters, out returned_error))
      {
        return new PooledConnection(context, pool, client, parameters);
      }
      else
      {
        // When the connect fails, the client is disposed before throwing, so no unconnected client
        // is left open. The exception message is the error text that Connect returned.
        client.Dispose();
        throw new Exception(returned_error);
      }
    }

    #region API

    public IContextBase Context
    {
      // Setting the context also makes it the client's logger, so log output follows the caller
      // that currently holds the connection.
      set { _context = value; _connection.Logger = value; }
      get { return _context; }
    }

    public WorkSiteClient Instance
    {
      get
      {
        if (_isDisposed) throw new ObjectDisposedException("PooledConnection");
        return _connection;
      }
    }

    public ConnectParameters Parameters
    {
      get
      {
        if (_isDisposed) throw new ObjectDisposedException("PooledConnection");
        return _parameters;
      }
    }

    public bool IsInUse { get; set; }

    /// <summary>
    /// Disposes the client only once and ignores any error from that disposal. The wrapper is
    /// marked disposed either way.
    /// </summary>
    public void Close()
    {
      if (!_isDisposed)
      {
        try { _connection.Dispose(); } catch { }
        _isDisposed = true;
      }
    }
    

    #endregion

    #endregion


    #region properties

    /// <summary>
    /// Creation time
    /// </summary>
    public DateTime CreatedAt
    {
      get { return _createdAt; }
    }

    /// <summary>
    /// Expiry time (lifetime)
    /// </summary>
    public DateTime ExpiresAt
    {
      get { return _expiresAt; }
    }
    
    public bool IsDisposed
    {
      get { return _isDisposed; }
    }

    #endregion

    #region IDispose

    public void Dispose()
    {
      Dispose(true);
    }

    protected virtual void Dispose(bool disposing)
    {
      if (disposing)
      {
        // A disposed pool has no slot to return to, so the client is closed instead.
        if (_pool.IsDisposed)
        {
          Close();
          return;
        }
        // Returning to the pool frees a semaphore slot; a handle already returned (no longer in
        // use) is not released a second time.
        if (IsInUse)
          _pool.Release(this);
      }
    }

    #endregion
  }
}
