using System.Xml.Serialization;

[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.6.1055.0")]
[System.SerializableAttribute()]
[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.io-link.com/IODD/2010/10")]
public enum WireColorT {
    
    BK,
    
    BN,
    
    RD,
    
    OG,
    
    YE,
    
    GN,
    
    BU,
    
    VT,
    
    GY,
    
    WH,
    
    PK,
    
    GD,
    
    TQ,
    
    SR,
}
