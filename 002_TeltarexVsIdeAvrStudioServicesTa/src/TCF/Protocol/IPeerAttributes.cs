namespace Teltarex.VsIde.AvrStudio.Services.TargetService.TCF.Protocol {

/// <summary>
/// Holds only the string keys of the peer attribute map; it has no instance members.
/// </summary>
public sealed class IPeerAttributes {
    /**
     * ATTR_ID - a string that uniquely identifies remote peer instance. 
     */
    public const string ATTR_ID = "ID";
    /**
     * ATTR_NAME - a human readable name of a remote peer.
     * Should be short string, shorter than 64 chars.
     */
    public const string ATTR_NAME = "Name";
    /**
     * ATTR_OS_NAME - a short identification (name, version and/or configuration)
     * of a remote OS the peer is running on.
     */
    public const string ATTR_OS_NAME = "OSName";
    /**
     *  ATTR_TRANSPORT_NAME - name of transport protocol that is used for communications.
     */
    public const string ATTR_TRANSPORT_NAME = "TransportName";
    /**
     * The following attributes are defined by TCF/TCP implementation only:
     */
    /**
     * ATTR_IP_HOST - a host name that can be used to connect to the peer.
     */
    public const string ATTR_IP_HOST = "Host";
    /**
     * ATTR_IP_ALIASES - a comma separated list of endpoint host names.
     */
    public const string ATTR_IP_ALIASES = "Aliases";
    /**
     * ATTR_IP_ADDRESSES - a space separated list of endpoint IP address.
     */
    public const string ATTR_IP_ADDRESSES = "Addresses";
    /**
     *  ATTR_IP_PORT - TCP port number that can be used to connect to the peer.
     */
    public const string ATTR_IP_PORT = "Port";
}
}
