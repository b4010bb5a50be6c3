namespace KVMView.Properties
{
    /// <summary>
    /// The texts that the main window shows.
    /// </summary>
    internal static class Resources
    {
        internal static string CONFIG_MODE { get { return "No host is set: choose one with Tools > Options."; } }
        internal static string EXIT_PROMPT { get { return "A remote session is open. Do you want to close it and exit?"; } }
        internal static string IDER_ERROR { get { return "The IDER session could not be opened."; } }
        internal static string KVM_LIB_INIT_ERRROR { get { return "The KVM redirection library could not be initialized."; } }
        internal static string STATUS_AUTHENTICATION_FAILD { get { return "Authentication failed."; } }
        internal static string STATUS_CLOSED { get { return "The connection was closed."; } }
        internal static string STATUS_CONNECTED { get { return "KVMView - connected to {0}"; } }
        internal static string STATUS_CONNECTING { get { return "Connecting to {0}..."; } }
        internal static string STATUS_DISCONNECTED { get { return "Disconnected."; } }
        internal static string STATUS_DNS_FAILURE { get { return "The host name could not be resolved."; } }
        internal static string STATUS_EXITED { get { return "The viewer exited."; } }
        internal static string STATUS_HOST_UNREACHABLE { get { return "The host is unreachable."; } }
        internal static string STATUS_LOADING_CERTS { get { return "Loading the trusted certificates..."; } }
        internal static string STATUS_NO_LICENSE { get { return "No viewer license key was found."; } }
        internal static string STATUS_NO_NETWORK { get { return "The network is unreachable."; } }
        internal static string STATUS_PROXY_CONNECT { get { return "Connecting the viewer through the redirection at {0}"; } }
        internal static string STATUS_REFUSED { get { return "The connection was refused."; } }
        internal static string STATUS_SIGNATURE_FAILURE { get { return "The server's signature could not be verified."; } }
        internal static string STATUS_START_FAILED { get { return "The KVM redirection could not be started."; } }
        internal static string STATUS_STOPPED { get { return "Stopped."; } }
        internal static string STATUS_SUCCEEDED { get { return "Connected."; } }
        internal static string STATUS_TIMEOUT { get { return "The connection timed out."; } }
        internal static string STATUS_UNSUPPORTED { get { return "The server is not supported."; } }
        internal static string STATUS_USING_DIGEST { get { return "Using digest authentication."; } }
        internal static string STATUS_USING_KERBEROS { get { return "Using Kerberos authentication."; } }
        internal static string STATUS_USING_RFB { get { return "Using RFB on port 5900."; } }
        internal static string STATUS_USING_TLS { get { return "Using TLS."; } }
    }
}
