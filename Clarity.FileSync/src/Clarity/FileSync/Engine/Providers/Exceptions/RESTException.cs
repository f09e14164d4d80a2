/*
 * Defines exceptions for REST provider failures: one for connectivity problems and a RESTException
 * base holding an HTTP status and response body, with two subclasses for call-limit cases. Since
 * both limit types derive from RESTException, catching RESTException also receives them, so more
 * specific catch blocks must come first.
 */
using System;
using System.Runtime.Serialization;
using System.Net;

namespace Clarity.FileSync.Engine.Providers.Exceptions
{
	[Serializable]
	public class RESTConnectivityException : Exception
	{
		/// <summary>
		/// No constructor assigns this, so it keeps the default value 0 unless the thrower sets it.
		/// </summary>
		public HttpStatusCode Code { get; set; }

		public RESTConnectivityException()
		{
		}

		public RESTConnectivityException( string message ) : base( message )
		{
		}

		public RESTConnectivityException( string message, Exception inner ) : base( message, inner )
		{
		}

		protected RESTConnectivityException( SerializationInfo info, StreamingContext context ) : base( info, context )
		{
		}
	}

	[Serializable]
	public class RESTException : Exception
	{
		public HttpStatusCode StatusCode { get; set; }

		/// <summary>
		/// No constructor takes the response body, so this stays null unless assigned after
		/// construction.
		/// </summary>
		public string Content { get; set; }

		public RESTException()
		{
		}

		public RESTException( HttpStatusCode status, string message ) : base( message )
		{
			StatusCode = status;
		}

		public RESTException( HttpStatusCode status, string message, Exception inner ) : base( message, inner )
		{
			StatusCode = status;
		}

		protected RESTException( SerializationInfo info, StreamingContext context ) : base( info, context )
		{
		}
	}

	[Serializable]
	public class RESTTooManyCallsException : RESTException
	{
		/// <summary>
		/// Stays 0 unless the thrower assigns it after construction.
		/// </summary>
		public int RetryAfter { get; set; }

		public RESTTooManyCallsException( HttpStatusCode status, string message ) : base( status, message )
		{
		}

		public RESTTooManyCallsException( HttpStatusCode status, string message, Exception inner ) : base( status, message, inner )
		{
		}

		protected RESTTooManyCallsException( SerializationInfo info, StreamingContext context ) : base( info, context )
		{
		}
	}

	[Serializable]
	public class RESTTooManyDailyCallsException : RESTException
	{
		public RESTTooManyDailyCallsException( HttpStatusCode status, string message ) : base( status, message )
		{
		}

		public RESTTooManyDailyCallsException( HttpStatusCode status, string message, Exception inner ) : base( status, message, inner )
		{
		}

		protected RESTTooManyDailyCallsException( SerializationInfo info, StreamingContext context ) : base( info, context )
		{
		}
	}
}
