using System.Xml.Serialization;

[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
[System.SerializableAttribute()]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.io-link.com/IODD/2010/10")]
public enum ProfileHeaderTProfileClassID {
    
    Device,
}

[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
[System.SerializableAttribute()]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.io-link.com/IODD/2010/10")]
public enum ProfileHeaderTProfileIdentification {
    
    [System.Xml.Serialization.XmlEnumAttribute("IO Device Profile")]
    IODeviceProfile,
}

[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
[System.SerializableAttribute()]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.io-link.com/IODD/2010/10")]
public enum ProfileHeaderTProfileName {
    
    [System.Xml.Serialization.XmlEnumAttribute("Device Profile for IO Devices")]
    DeviceProfileforIODevices,
}

[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
[System.SerializableAttribute()]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.io-link.com/IODD/2010/10")]
public enum ProfileHeaderTProfileRevision {
    
    [System.Xml.Serialization.XmlEnumAttribute("1.1")]
    Item11,
}

[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
[System.SerializableAttribute()]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.io-link.com/IODD/2010/10")]
public enum ProfileHeaderTProfileSource {
    
    [System.Xml.Serialization.XmlEnumAttribute("IO-Link Consortium")]
    IOLinkConsortium,
}
