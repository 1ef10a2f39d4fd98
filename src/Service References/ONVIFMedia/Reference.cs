//------------------------------------------------------------------------------
// Service reference client for ONVIF's media service (media.wsdl),
// holding the operations and types that NeptusDroid.GetONVIFInfo calls.
//------------------------------------------------------------------------------

namespace NeptusDroidLib.ONVIFMedia
{
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.onvif.org/ver10/schema")]
    public partial class Profile
    {
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string token { get; set; }
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.onvif.org/ver10/schema")]
    public partial class MediaUri
    {
        [System.Xml.Serialization.XmlElementAttribute(DataType = "anyURI")]
        public string Uri { get; set; }
    }

    [System.ServiceModel.ServiceContractAttribute(Namespace = "http://www.onvif.org/ver10/media/wsdl", ConfigurationName = "ONVIFMedia.Media")]
    public interface Media
    {
        [System.ServiceModel.OperationContractAttribute(Action = "http://www.onvif.org/ver10/media/wsdl/GetProfiles", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        GetProfilesResponse GetProfiles(GetProfilesRequest request);

        [System.ServiceModel.OperationContractAttribute(Action = "http://www.onvif.org/ver10/media/wsdl/GetSnapshotUri", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name = "MediaUri")]
        MediaUri GetSnapshotUri(string ProfileToken);
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "GetProfiles", WrapperNamespace = "http://www.onvif.org/ver10/media/wsdl", IsWrapped = true)]
    public partial class GetProfilesRequest
    {
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "GetProfilesResponse", WrapperNamespace = "http://www.onvif.org/ver10/media/wsdl", IsWrapped = true)]
    public partial class GetProfilesResponse
    {
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "http://www.onvif.org/ver10/media/wsdl", Order = 0)]
        [System.Xml.Serialization.XmlElementAttribute("Profiles")]
        public Profile[] Profiles;
    }

    public partial class MediaClient : System.ServiceModel.ClientBase<Media>, Media
    {
        public MediaClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
            this.ChannelFactory.Opening += (sender, e) => ONVIFDevice.MonoDigest.HandOver(this.ClientCredentials);
        }

        GetProfilesResponse Media.GetProfiles(GetProfilesRequest request)
        {
            return base.Channel.GetProfiles(request);
        }

        public Profile[] GetProfiles()
        {
            return ((Media)(this)).GetProfiles(new GetProfilesRequest()).Profiles;
        }

        public MediaUri GetSnapshotUri(string ProfileToken)
        {
            return base.Channel.GetSnapshotUri(ProfileToken);
        }
    }
}
