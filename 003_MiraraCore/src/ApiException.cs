/*
 * Exception carrying an HTTP status and the attempted operation alongside its message.
 */
using System.Net;

namespace Mirara.Core;

public sealed class ApiException : InvalidOperationException
{
	public HttpStatusCode Status { get; }

	public string Operation { get; }

	/// <summary>
	/// Operation defaults to a generic phrase when omitted.
	/// </summary>
	public ApiException(HttpStatusCode status, string message, string operation = "perform this operation") : base(message)
	{
		Status = status;
		Operation = operation;
	}
}
