// Stand-in for the Windows Firewall COM type library (NetFwTypeLib): only the members that Install and Uninstall call.
namespace NetFwTypeLib {
  internal enum NET_FW_SCOPE_ {
    NET_FW_SCOPE_ALL
  }

  internal enum NET_FW_IP_VERSION_ {
    /// <summary>
    /// ANY equals 0 here, 2 in the COM library.
    /// </summary>
    NET_FW_IP_VERSION_ANY
  }

  internal interface INetFwMgr {
    INetFwPolicy LocalPolicy { get; }
  }

  internal interface INetFwPolicy {
    INetFwProfile CurrentProfile { get; }
  }

  internal interface INetFwProfile {
    INetFwAuthorizedApplications AuthorizedApplications { get; }
  }

  internal interface INetFwAuthorizedApplications {
    void Add(INetFwAuthorizedApplication app);
    void Remove(string imageFileName);
  }

  internal interface INetFwAuthorizedApplication {
    string Name { get; set; }
    string ProcessImageFileName { get; set; }
    NET_FW_SCOPE_ Scope { get; set; }
    NET_FW_IP_VERSION_ IpVersion { get; set; }
    bool Enabled { get; set; }
  }
}
