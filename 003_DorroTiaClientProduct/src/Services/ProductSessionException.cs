/*
 * Exceptions for product session failures, which may carry a parsed API error and an HTTP status,
 * plus a sealed subtype for protocol faults and a record for a session-creation operation's state.
 */
using System;
using System.Net;

namespace DorroTia.Client.Product.Services;

public class ProductSessionException(string message, Exception? inner = null) : Exception(message,inner)
{
    public ProductApiError? Error { get; }
    public ProductSessionException(string message,ProductApiError error,Exception? inner=null):this(message,inner){Error=error;}
    public HttpStatusCode? ResponseStatus { get; init; }
}
public sealed class ProductProtocolException(string message,Exception? inner=null):ProductSessionException(message,inner);
public sealed record SessionCreateOperationView(string OperationId,string State,bool TerminationConfirmed,string SessionId);
