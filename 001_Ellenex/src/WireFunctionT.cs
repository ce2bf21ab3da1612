using System.Xml.Serialization;

[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
[System.SerializableAttribute()]
[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.io-link.com/IODD/2010/10")]
public enum WireFunctionT {
    
    NC,
    
    [System.Xml.Serialization.XmlEnumAttribute("L+")]
    L,
    
    [System.Xml.Serialization.XmlEnumAttribute("L-")]
    L1,
    
    P24,
    
    N24,
    
    Other,
    
    [System.Xml.Serialization.XmlEnumAttribute("C/Q")]
    CQ,
}
