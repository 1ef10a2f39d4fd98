//------------------------------------------------------------------------------
// Service reference client for ONVIF's device management service (devicemgmt.wsdl),
// holding the operations and types that NeptusDroid.GetONVIFInfo calls.
//------------------------------------------------------------------------------

namespace NeptusDroidLib.ONVIFDevice
{
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.onvif.org/ver10/schema")]
    public partial class HostnameInformation
    {
        public string Name { get; set; }
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.onvif.org/ver10/schema")]
    public partial class SystemDateTime
    {
        public TimeZone TimeZone { get; set; }
        public DateTime LocalDateTime { get; set; }
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.onvif.org/ver10/schema")]
    public partial class TimeZone
    {
        public string TZ { get; set; }
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.onvif.org/ver10/schema")]
    public partial class DateTime
    {
        public Time Time { get; set; }
        public Date Date { get; set; }
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.onvif.org/ver10/schema")]
    public partial class Time
    {
        public int Hour { get; set; }
        public int Minute { get; set; }
        public int Second { get; set; }
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.onvif.org/ver10/schema")]
    public partial class Date
    {
        public int Year { get; set; }
        public int Month { get; set; }
        public int Day { get; set; }
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.onvif.org/ver10/schema")]
    public partial class NetworkInterface
    {
        public NetworkInterfaceInfo Info { get; set; }
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.onvif.org/ver10/schema")]
    public partial class NetworkInterfaceInfo
    {
        public string HwAddress { get; set; }
    }

    [System.ServiceModel.ServiceContractAttribute(Namespace = "http://www.onvif.org/ver10/device/wsdl", ConfigurationName = "ONVIFDevice.Device")]
    public interface Device
    {
        [System.ServiceModel.OperationContractAttribute(Action = "http://www.onvif.org/ver10/device/wsdl/GetDeviceInformation", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        GetDeviceInformationResponse GetDeviceInformation(GetDeviceInformationRequest request);

        [System.ServiceModel.OperationContractAttribute(Action = "http://www.onvif.org/ver10/device/wsdl/GetHostname", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name = "HostnameInformation")]
        HostnameInformation GetHostname();

        [System.ServiceModel.OperationContractAttribute(Action = "http://www.onvif.org/ver10/device/wsdl/GetSystemDateAndTime", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name = "SystemDateAndTime")]
        SystemDateTime GetSystemDateAndTime();

        [System.ServiceModel.OperationContractAttribute(Action = "http://www.onvif.org/ver10/device/wsdl/GetNetworkInterfaces", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        GetNetworkInterfacesResponse GetNetworkInterfaces(GetNetworkInterfacesRequest request);
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "GetDeviceInformation", WrapperNamespace = "http://www.onvif.org/ver10/device/wsdl", IsWrapped = true)]
    public partial class GetDeviceInformationRequest
    {
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "GetDeviceInformationResponse", WrapperNamespace = "http://www.onvif.org/ver10/device/wsdl", IsWrapped = true)]
    public partial class GetDeviceInformationResponse
    {
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://www.onvif.org/ver10/device/wsdl", Order = 0)]
        public string Manufacturer;
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://www.onvif.org/ver10/device/wsdl", Order = 1)]
        public string Model;
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://www.onvif.org/ver10/device/wsdl", Order = 2)]
        public string FirmwareVersion;
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://www.onvif.org/ver10/device/wsdl", Order = 3)]
        public string SerialNumber;
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://www.onvif.org/ver10/device/wsdl", Order = 4)]
        public string HardwareId;
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "GetNetworkInterfaces", WrapperNamespace = "http://www.onvif.org/ver10/device/wsdl", IsWrapped = true)]
    public partial class GetNetworkInterfacesRequest
    {
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "GetNetworkInterfacesResponse", WrapperNamespace = "http://www.onvif.org/ver10/device/wsdl", IsWrapped = true)]
    public partial class GetNetworkInterfacesResponse
    {
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://www.onvif.org/ver10/device/wsdl", Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("NetworkInterfaces")]
        public NetworkInterface[] NetworkInterfaces;
    }

    // Mono's HTTP transport reads Digest credentials from ClientCredentials.UserName only: both clients hand them over when they open
    internal static class MonoDigest
    {
        public static void HandOver(System.ServiceModel.Description.ClientCredentials credentials)
        {
            credentials.UserName.UserName = credentials.HttpDigest.ClientCredential.UserName;
            credentials.UserName.Password = credentials.HttpDigest.ClientCredential.Password;
        }
    }

    public partial class DeviceClient : System.ServiceModel.ClientBase<Device>, Device
    {
        public DeviceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
            this.ChannelFactory.Opening += (sender, e) => ONVIFDevice.MonoDigest.HandOver(this.ClientCredentials);
        }

        GetDeviceInformationResponse Device.GetDeviceInformation(GetDeviceInformationRequest request)
        {
            return base.Channel.GetDeviceInformation(request);
        }

        public string GetDeviceInformation(out string Model, out string FirmwareVersion, out string SerialNumber, out string HardwareId)
        {
            GetDeviceInformationResponse retVal = ((Device)(this)).GetDeviceInformation(new GetDeviceInformationRequest());
            Model = retVal.Model;
            FirmwareVersion = retVal.FirmwareVersion;
            SerialNumber = retVal.SerialNumber;
            HardwareId = retVal.HardwareId;
            return retVal.Manufacturer;
        }

        public HostnameInformation GetHostname()
        {
            return base.Channel.GetHostname();
        }

        public SystemDateTime GetSystemDateAndTime()
        {
            return base.Channel.GetSystemDateAndTime();
        }

        GetNetworkInterfacesResponse Device.GetNetworkInterfaces(GetNetworkInterfacesRequest request)
        {
            return base.Channel.GetNetworkInterfaces(request);
        }

        public NetworkInterface[] GetNetworkInterfaces()
        {
            return ((Device)(this)).GetNetworkInterfaces(new GetNetworkInterfacesRequest()).NetworkInterfaces;
        }
    }
}
