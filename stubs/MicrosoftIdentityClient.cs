// Stand-in for Microsoft.Identity.Client and Microsoft.Identity.Client.Broker: the Windows account
// sign-in window, which can't be had here. Only the members that Form1 calls. The user "signs in"
// with the tenant named by the environment variable ENSURE_ENTRA_TENANT; with it unset or empty,
// the sign-in is cancelled, as when the user closes the window.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Microsoft.Identity.Client
{
    public class MsalException : Exception
    {
        public MsalException(string errorCode, string errorMessage) : base(errorMessage)
        {
            ErrorCode = errorCode;
        }

        public string ErrorCode { get; }
    }

    public class MsalClientException : MsalException
    {
        public MsalClientException(string errorCode, string errorMessage) : base(errorCode, errorMessage)
        {
        }
    }

    public class AuthenticationResult
    {
        public AuthenticationResult(string tenantId)
        {
            TenantId = tenantId;
        }

        public string TenantId { get; }
    }

    public class BrokerOptions
    {
        public enum OperatingSystems
        {
            None = 0,
            Windows = 1
        }

        public BrokerOptions(OperatingSystems enabledOn)
        {
        }

        public string Title { get; set; }
    }

    public class PublicClientApplicationBuilder
    {
        private PublicClientApplicationBuilder()
        {
        }

        public static PublicClientApplicationBuilder Create(string clientId) => new PublicClientApplicationBuilder();

        public PublicClientApplicationBuilder WithAuthority(string authorityUri, bool validateAuthority) => this;

        public PublicClientApplicationBuilder WithDefaultRedirectUri() => this;

        public PublicClientApplication Build() => new PublicClientApplication();
    }

    public class PublicClientApplication
    {
        internal PublicClientApplication()
        {
        }

        /// <summary>
        /// The scopes are ignored here, while MSAL requests a token for them.
        /// </summary>
        public AcquireTokenInteractiveParameterBuilder AcquireTokenInteractive(IEnumerable<string> scopes) => new AcquireTokenInteractiveParameterBuilder();
    }

    public class AcquireTokenInteractiveParameterBuilder
    {
        internal AcquireTokenInteractiveParameterBuilder()
        {
        }

        public AcquireTokenInteractiveParameterBuilder WithParentActivityOrWindow(IntPtr window) => this;

        public Task<AuthenticationResult> ExecuteAsync()
        {
            var tenantId = Environment.GetEnvironmentVariable("ENSURE_ENTRA_TENANT");
            if (string.IsNullOrEmpty(tenantId))
            {
                return Task.FromException<AuthenticationResult>(new MsalClientException("authentication_canceled", "User canceled authentication."));
            }

            return Task.FromResult(new AuthenticationResult(tenantId));
        }
    }
}

namespace Microsoft.Identity.Client.Broker
{
    public static class BrokerExtension
    {
        /// <summary>
        /// Returns the builder unchanged; MSAL would sign in through the Windows broker.
        /// </summary>
        public static PublicClientApplicationBuilder WithBroker(this PublicClientApplicationBuilder builder, BrokerOptions brokerOptions) => builder;
    }
}
