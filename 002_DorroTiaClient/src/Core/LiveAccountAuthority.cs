/*
 * Wraps one user's account client, login session and account view. It hands out session
 * credentials and forwards route queries to the client together with the current login.
 * RefreshFrom swaps in a newer login and account view only when the replacement is the same kind
 * of authority for the same origin, account ID and device. Otherwise it throws, so a different
 * user or device needs a new authority.
 */
using DorroTia.Client.Contracts;

using DorroTia.Client.Product.Services;



namespace DorroTia.Client.Core;

/// <summary>Live authority for one logged-in user.</summary>
internal sealed class LiveAccountAuthority(DorroTia.Client.Product.Services.UserAccountClient api, DorroTia.Client.Product.Services.UserLoginSession login, DorroTia.Client.Product.Services.UserAccountView account)
 : IAccountAuthority, DorroTia.Client.Product.Services.IUserSessionCredentialSource
{
 private readonly DorroTia.Client.Product.Services.UserAccountClient api = api;
 /// <summary>
 /// Not readonly because RefreshFrom replaces login and account, so later credential and route
 /// calls use the newest token.
 /// </summary>
 private DorroTia.Client.Product.Services.UserLoginSession login = login;
 private DorroTia.Client.Product.Services.UserAccountView account = account;

 public UserSessionCredentials GetSessionCredentials()
  => new(api.ProductApiOrigin, account.ID, login.DeviceId, login.Token);

 public void RefreshFrom(IAccountAuthority next)
 {
  if (next is not LiveAccountAuthority replacement || replacement.api.ProductApiOrigin != api.ProductApiOrigin
   || replacement.account.ID != account.ID || replacement.login.DeviceId != login.DeviceId)
  {
   throw new InvalidOperationException("ACCOUNT_AUTHORITY_CHANGED");
  }
  // The checks above ensure only the token-bearing session and account details change, never the
  // identity.
  login = replacement.login;
  account = replacement.account;
 }

 public Task<IReadOnlyList<ProductRoute>> GetRoutesAsync(CancellationToken cancellationToken)
  => api.GetRoutesAsync(login, cancellationToken);

 public Task<RouteCandidatesResult> GetRouteCandidatesAsync(string scopeId, CancellationToken cancellationToken, bool continentOnly, string continentCode, string exitRegionId)
  => api.GetRouteCandidatesAsync(login, scopeId, cancellationToken, continentOnly, continentCode, exitRegionId);
 /// <summary>
 /// Queries without a continent filter, with an empty continent code and no exit region.
 /// </summary>
 public Task<RouteCandidatesResult> GetRouteCandidatesAsync(string scopeId, CancellationToken cancellationToken)
  => api.GetRouteCandidatesAsync(login, scopeId, cancellationToken, false, "", null);
 public Task<RouteCandidatesResult> GetRouteCandidatesAsync(string scopeId, CancellationToken cancellationToken, bool continentOnly, string continentCode = "")
  => api.GetRouteCandidatesAsync(login, scopeId, cancellationToken, continentOnly, continentCode, null);
}
