using System.ComponentModel;
using System.Xml.Serialization;

// The IODD 1.1 schema classes that Ellenex.Iodd reads, beside the schema's enum files in this
// folder: only the types and members that the interpretation uses and that reading the standard
// definitions needs. Elements and attributes not mapped here are skipped when a file is read.

[XmlType(Namespace="http://www.io-link.com/IODD/2010/10")]
[XmlRoot("IODDStandardDefinitions", Namespace="http://www.io-link.com/IODD/2010/10", IsNullable=false)]
public class IODDStandardDefinitionsT {
    public IODDStandardDefinitionsTVariableCollection VariableCollection { get; set; }
    public DatatypeCollectionT DatatypeCollection { get; set; }
    public ErrorTypeCollectionT ErrorTypeCollection { get; set; }
    public EventCollectionT EventCollection { get; set; }
    public ExternalTextCollectionT ExternalTextCollection { get; set; }
}

[XmlType(AnonymousType=true, Namespace="http://www.io-link.com/IODD/2010/10")]
public class IODDStandardDefinitionsTVariableCollection {
    [XmlElement("Variable")]
    public IODDStandardVariableT[] Variable { get; set; }
}

[XmlType(Namespace="http://www.io-link.com/IODD/2010/10")]
[XmlRoot("IODevice", Namespace="http://www.io-link.com/IODD/2010/10", IsNullable=false)]
public class IODevice {
    public ProfileBodyT ProfileBody { get; set; }
    public CommNetworkProfileT CommNetworkProfile { get; set; }
    public ExternalTextCollectionT ExternalTextCollection { get; set; }
}

[XmlType(Namespace="http://www.io-link.com/IODD/2010/10")]
public class ProfileBodyT {
    public DeviceFunctionT DeviceFunction { get; set; }
}

[XmlType(Namespace="http://www.io-link.com/IODD/2010/10")]
public class DeviceFunctionT {
    public VariableCollectionT VariableCollection { get; set; }
    public ProcessDataCollectionT ProcessDataCollection { get; set; }
    public DatatypeCollectionT DatatypeCollection { get; set; }
    public ErrorTypeCollectionT ErrorTypeCollection { get; set; }
    public EventCollectionT EventCollection { get; set; }
}

[XmlType(Namespace="http://www.io-link.com/IODD/2010/10")]
[XmlInclude(typeof(IOLinkCommNetworkProfileT))]
public abstract class CommNetworkProfileT {
}

[XmlType(Namespace="http://www.io-link.com/IODD/2010/10")]
public class IOLinkCommNetworkProfileT : CommNetworkProfileT {
    public IOLinkCommNetworkProfileTTransportLayers TransportLayers { get; set; }
}

[XmlType(AnonymousType=true, Namespace="http://www.io-link.com/IODD/2010/10")]
public class IOLinkCommNetworkProfileTTransportLayers {
    public IOLinkPhysicalLayerT PhysicalLayer { get; set; }
}

[XmlType(Namespace="http://www.io-link.com/IODD/2010/10")]
public class IOLinkPhysicalLayerT {
    [XmlAttribute]
    public byte mSequenceCapability { get; set; }
}

[XmlType(Namespace="http://www.io-link.com/IODD/2010/10")]
public class VariableCollectionT {
    [XmlElement("Variable")]
    public VariableT[] Variable { get; set; }
}

[XmlType(Namespace="http://www.io-link.com/IODD/2010/10")]
public class ProcessDataCollectionT {
    [XmlElement("ProcessData")]
    public ProcessDataT[] ProcessData { get; set; }
}

[XmlType(Namespace="http://www.io-link.com/IODD/2010/10")]
public class ProcessDataT {
    public DataItemT ProcessDataIn { get; set; }
    public DataItemT ProcessDataOut { get; set; }
}

[XmlType(Namespace="http://www.io-link.com/IODD/2010/10")]
public class DatatypeCollectionT {
    [XmlElement("Datatype")]
    public DatatypeT[] Datatype { get; set; }
}

[XmlType(Namespace="http://www.io-link.com/IODD/2010/10")]
public class ErrorTypeCollectionT {
    [XmlElement("ErrorType")]
    public ErrorTypeT[] ErrorType { get; set; }

    [XmlElement("StdErrorTypeRef")]
    public StdErrorTypeRefT[] StdErrorTypeRef { get; set; }
}

[XmlType(Namespace="http://www.io-link.com/IODD/2010/10")]
public class EventCollectionT {
    [XmlElement("Event")]
    public EventDescT[] Event { get; set; }
}

[XmlType(Namespace="http://www.io-link.com/IODD/2010/10")]
public class ExternalTextCollectionT {
    public ExternalTextDocumentT PrimaryLanguage { get; set; }
}

[XmlType(Namespace="http://www.io-link.com/IODD/2010/10")]
public class ExternalTextDocumentT {
    [XmlElement("Text")]
    public TextDefinitionT[] Items { get; set; }
}

[XmlType(Namespace="http://www.io-link.com/IODD/2010/10")]
public class TextDefinitionT {
    [XmlAttribute]
    public string id { get; set; }

    [XmlAttribute]
    public string value { get; set; }
}

[XmlType(Namespace="http://www.io-link.com/IODD/2010/10")]
public class TextRefT {
    [XmlAttribute]
    public string textId { get; set; }
}

[XmlType(Namespace="http://www.io-link.com/IODD/2010/10")]
public class DataItemT {
    [XmlElement("Datatype", typeof(DatatypeT))]
    [XmlElement("DatatypeRef", typeof(DatatypeRefT))]
    public object Item { get; set; }
}

[XmlType(Namespace="http://www.io-link.com/IODD/2010/10")]
public class VariableT : DataItemT {
    public TextRefT Name { get; set; }

    [XmlAttribute]
    public string id { get; set; }

    [XmlAttribute]
    public ushort index { get; set; }
}

[XmlType(Namespace="http://www.io-link.com/IODD/2010/10")]
public class IODDStandardVariableT : VariableT {
}

[XmlType(Namespace="http://www.io-link.com/IODD/2010/10")]
public class StdVariableRefT {
    [XmlAttribute]
    public string id { get; set; }
}

[XmlType(Namespace="http://www.io-link.com/IODD/2010/10")]
public class DatatypeRefT {
    [XmlAttribute]
    public string datatypeId { get; set; }
}

[XmlType(Namespace="http://www.io-link.com/IODD/2010/10")]
[XmlInclude(typeof(SimpleDatatypeT))]
[XmlInclude(typeof(RecordT))]
[XmlInclude(typeof(ArrayT))]
public abstract class DatatypeT {
    [XmlAttribute]
    public string id { get; set; }
}

[XmlType(Namespace="http://www.io-link.com/IODD/2010/10")]
[XmlInclude(typeof(BooleanT))]
[XmlInclude(typeof(UIntegerT))]
[XmlInclude(typeof(IntegerT))]
[XmlInclude(typeof(StringT))]
[XmlInclude(typeof(OctetStringT))]
public abstract class SimpleDatatypeT : DatatypeT {
}

[XmlType(Namespace="http://www.io-link.com/IODD/2010/10")]
public class BooleanT : SimpleDatatypeT {
}

[XmlType(Namespace="http://www.io-link.com/IODD/2010/10")]
public class UIntegerT : SimpleDatatypeT {
    [XmlElement("SingleValue", typeof(UIntegerValueT))]
    public object[] Items { get; set; }

    [XmlAttribute]
    public byte bitLength { get; set; }
}

[XmlType(Namespace="http://www.io-link.com/IODD/2010/10")]
public class UIntegerValueT {
    public TextRefT Name { get; set; }

    [XmlAttribute]
    public ulong value { get; set; }
}

[XmlType(Namespace="http://www.io-link.com/IODD/2010/10")]
public class IntegerT : SimpleDatatypeT {
    [XmlAttribute]
    public byte bitLength { get; set; }
}

[XmlType(Namespace="http://www.io-link.com/IODD/2010/10")]
public class StringT : SimpleDatatypeT {
    [XmlAttribute]
    public byte fixedLength { get; set; }
}

[XmlType(Namespace="http://www.io-link.com/IODD/2010/10")]
public class OctetStringT : SimpleDatatypeT {
    [XmlAttribute]
    public byte fixedLength { get; set; }
}

[XmlType(Namespace="http://www.io-link.com/IODD/2010/10")]
public class RecordT : DatatypeT {
    [XmlElement("RecordItem")]
    public RecordItemT[] RecordItem { get; set; }

    [XmlAttribute]
    public ushort bitLength { get; set; }
}

[XmlType(Namespace="http://www.io-link.com/IODD/2010/10")]
public class RecordItemT {
    [XmlElement("SimpleDatatype", typeof(SimpleDatatypeT))]
    [XmlElement("DatatypeRef", typeof(DatatypeRefT))]
    public object Item { get; set; }

    public TextRefT Name { get; set; }

    [XmlAttribute]
    public byte subindex { get; set; }

    [XmlAttribute]
    public ushort bitOffset { get; set; }
}

[XmlType(Namespace="http://www.io-link.com/IODD/2010/10")]
public class ArrayT : DatatypeT {
    [XmlElement("SimpleDatatype", typeof(SimpleDatatypeT))]
    [XmlElement("DatatypeRef", typeof(DatatypeRefT))]
    public object Item { get; set; }

    [XmlAttribute]
    public byte count { get; set; }
}

[XmlType(Namespace="http://www.io-link.com/IODD/2010/10")]
public class ErrorTypeT {
    public TextRefT Name { get; set; }

    [XmlAttribute]
    public byte code { get; set; }

    [XmlAttribute]
    public byte additionalCode { get; set; }
}

[XmlType(Namespace="http://www.io-link.com/IODD/2010/10")]
public class StdErrorTypeRefT {
    [XmlAttribute]
    [DefaultValue(typeof(byte), "128")]
    public byte code { get; set; } = 128;

    [XmlAttribute]
    public byte additionalCode { get; set; }
}

[XmlType(Namespace="http://www.io-link.com/IODD/2010/10")]
public class EventDescT {
    public TextRefT Name { get; set; }

    [XmlAttribute]
    public ushort code { get; set; }
}
