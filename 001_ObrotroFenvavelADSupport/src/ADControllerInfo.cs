using System.Collections.Generic;
using System.Security.Principal;
namespace Obrotro.Fenvavel.ADSupport {
/// <summary>
/// Web Service Controller class
/// </summary>
public class ADControllerInfo
{
    /// <summary>
    /// Get/Set the Controller name.
    /// </summary>
    public string ControllerName {
        get { return controllerName; }
        set { controllerName = value; }
    }

    /// <summary>
    /// Get/Set the Controller DNS.
    /// </summary>
    public string ControllerDns {
        get { return controllerDNS; }
        set { controllerDNS = value; }
    }

    /// <summary>
    /// Get/Set the Controller DN.
    /// </summary>
    public string ControllerDN {
        get { return controllerDN; }
        set { controllerDN = value; }
    }

    /// <summary>
    /// Get/Set the Controller SID.
    /// </summary>
    public SecurityIdentifier ControllerSid {
        get { return controllerSid; }
        set { controllerSid = value; }
    }

    /// <summary>
    /// Get registrar endpoint information
    /// that the controller has
    /// published to the SCP
    /// </summary>
    public List<RegistrarEndpointInfo> ControllerRegistrarInfo
    {
        get { return controllerRegistrarInfo; }
    }

    /// <summary>
    /// Constructor
    /// </summary>
    public ADControllerInfo(): this("", "", null, null){ }

    /// <summary>
    /// Constructor
    /// </summary>
    public ADControllerInfo(string inControllerName, string inControllerDNS, SecurityIdentifier inControllerSid, IList<RegistrarEndpointInfo> registrarInfo)
    {
        // The parameterless constructor passes "", "" and null, so ControllerDN stays null until
        // it is set.
        controllerName = inControllerName;
        controllerDNS  = inControllerDNS;
        controllerSid  = inControllerSid;

        // A null registrarInfo leaves the list empty. Otherwise the items are copied into this
        // object's own list, so later changes to the caller's list do not show here.
        if (registrarInfo != null)
        {
            controllerRegistrarInfo.AddRange(registrarInfo);
        }
    }

    private string           controllerName;
    private string           controllerDNS;
    private string           controllerDN;
    private SecurityIdentifier  controllerSid;
    /// <summary>
    /// The list is created here, so ControllerRegistrarInfo is never null even when the constructor
    /// is given no endpoints. The property has no setter, so callers change its contents in place,
    /// as FindControllers does with Clear and AddRange.
    /// </summary>
    private List<RegistrarEndpointInfo> controllerRegistrarInfo = new List<RegistrarEndpointInfo>();

}
}
