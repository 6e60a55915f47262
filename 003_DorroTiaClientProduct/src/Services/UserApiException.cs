/*
 * Turns an account-service failure code into a ProductSessionException with a fixed message and a
 * ProductApiError, where the unknown flag selects outcome UNKNOWN or NOT_APPLIED.
 */
using System.Collections.Generic;

namespace DorroTia.Client.Product.Services;

public sealed class UserApiException : ProductSessionException
{
    /// <summary>
    /// No inner exception is passed; retryable defaults to false and route read errors to null.
    /// </summary>
    internal UserApiException(
        string code,
        bool unknown,
        bool retryable = false,
        IReadOnlyDictionary<string, string>? routeReadErrors = null)
        : base("The account service request could not be completed.",
            new ProductApiError
            {
                Code = code,
                Outcome = unknown ? "UNKNOWN" : "NOT_APPLIED",
                Retryable = retryable,
                RouteReadErrors = routeReadErrors,
            },
            null)
    {
    }
}
