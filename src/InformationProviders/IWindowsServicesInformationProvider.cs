using System.Collections.Generic;

namespace Aggregator.Agent.InformationProviders
{
    /// <summary>
    /// Descriptions give each mode's lowercase text, and Unknown's is empty. Later members take
    /// implicit values 1 to 4, so reordering changes those values.
    /// </summary>
    public enum ServiceStartupMode
    {
        [System.ComponentModel.Description("")]
        Unknown = 0,
        [System.ComponentModel.Description("automatic")]
        Automatic,
        [System.ComponentModel.Description("manual")]
        Manual,
        [System.ComponentModel.Description("disabled")]
        Disabled,
        [System.ComponentModel.Description("automatic-delayed")]
        AutomaticDelayed
    }

    /// <summary>
    /// Tells whether a name is a service key name or a display name; None is the zero default.
    /// </summary>
    public enum ServiceNameType
    {
        None = 0,
        Service,
        Display
    }

    /// <summary>
    /// Interface for providing windows services information.
    /// </summary>
    public interface IWindowsServicesInformationProvider
    {
        IEnumerable<string> GetServiceNames();
        IEnumerable<KeyValuePair<string, ServiceStartupMode>> GetServiceNamesAndStartupModes();
        List<ServiceResourceMetadata> GetServicesMetadata(ServiceNameType type);

        /// <summary>
        /// Gets the startup mode for service.
        /// </summary>
        /// <param name="serviceName">Name of the service.</param>
        ServiceStartupMode GetStartupModeForService(string serviceName);

        /// <summary>
        /// Gets the ServiceName and ServiceStatus given the service name(could be service name or display name)
        /// </summary>
        /// <param name="name">Name.</param>

        /// <returns>List<ServiceInfoQuery></returns>
        List<ServiceInfoQuery> GetServiceNameAndStatus(string name, ServiceNameType type);

        /// <summary>
        /// Gets the Running Services.
        /// </summary>

        /// <returns>List<ServiceInfoQuery></returns>
        List<ServiceInfoQuery> GetRunningServices();

    }
}
