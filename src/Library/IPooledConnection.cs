/*
 * Exposes a client and its connect parameters as a disposable connection.
 */
using System;

namespace PriraTor.Connectors.WorkSite.Library
{
	internal interface IPooledConnection : IDisposable
	{
		WorkSiteClient Instance { get; }
		ConnectParameters Parameters { get; }
	}
}
