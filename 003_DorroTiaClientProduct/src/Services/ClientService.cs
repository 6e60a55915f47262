using System;
using System.Buffers;
using System.IO.Pipes;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using DorroTia.Client.Contracts;

namespace DorroTia.Client.Product.Services;

public sealed class ClientServiceUnavailableException : Exception
{
    public ClientServiceUnavailableException(string message, Exception? inner = null)
        : base(message, inner)
    {
    }
}

/// <summary>
/// Carries the error code reported by the local service alongside the message.
/// </summary>
public sealed class LocalIpcRequestFailedException : Exception
{
    public LocalIpcRequestFailedException(LocalIpcErrorCode errorCode, string message)
        : base(message)
    {
        ErrorCode = errorCode;
    }

    public LocalIpcErrorCode ErrorCode { get; }
}

/// <summary>
/// Thrown when a reply breaks the expected contract, for example when a prepared identity id
/// differs from the one requested.
/// </summary>
public sealed class LocalIpcProtocolException : Exception
{
    public LocalIpcProtocolException(string message, Exception? inner = null)
        : base(message, inner)
    {
    }
}
