using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.IO.Compression;

namespace Ellenex.XMLObjectFile
{
	/// <summary>
	/// Static helpers that turn any type XmlSerializer accepts into XML text, files or
	/// gzip-compressed files, and read them back. T must be public and have a parameterless
	/// constructor.
	/// </summary>
	public static class XMLObjectFileFactory
	{
		/// <summary>
		/// Read the XML file filename.
		/// </summary>
		/// <returns>The read object.</returns>
		/// <param name="filename">The file name to read.</param>
		public static T ReadXml<T>(string filename)
		{
			T result;
			using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read)) {
				result = ReadXml<T>(fs);
			}
			return result;
		}
		/// <summary>
		/// Read XML from a stream.
		/// </summary>
		/// <param name="stream">Stream to read XML from</param>
		/// <typeparam name="T">The type to read</typeparam>
		public static T ReadXml<T>(Stream stream)
		{
			XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));
			return (T)xmlSerializer.Deserialize(stream);
		}
		/// <summary>
		/// Read XML from a string
		/// </summary>
		/// <returns>The read object.</returns>
		/// <param name="text">Text created with WriteXMLToString to read.</param>
		public static T ReadXmlString<T>(string text)
		{
			T result;
			XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));
			// The text must hold a whole document; empty text makes Deserialize throw.
			using (System.IO.TextReader reader = new System.IO.StringReader (text)) {
				result = (T)xmlSerializer.Deserialize(reader);
			}
			return result;
		}

		public static T ReadCompressedXml<T>(string filename)
		{
			T result;
			using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read)) {
				result = ReadCompressedXml<T>(fs);
			}
			return result;
		}

		public static T ReadCompressedXml<T>(Stream stream)
		{
			// Closing this gzip stream also closes the caller's stream, so the stream cannot be
			// used after this method returns.
			GZipStream compressed = new GZipStream(stream, CompressionMode.Decompress);
			T result = ReadXml<T>(compressed);
			compressed.Close();
			return result;
		}

		public static void WriteXml<T>(T t, string filename, XmlSerializerNamespaces namespaces, bool omitXmlDeclaration)
		{
			// FileMode.Create overwrites an existing file, cutting it to zero length first.
			using (FileStream outFile = new FileStream(filename, FileMode.Create)) {
				WriteXml<T> (outFile, t, namespaces, omitXmlDeclaration);
			}
		}
		/// <summary>
		/// Write this object to an xml file. This writes only the values.
		/// </summary>
		/// <param name="filename">The file name.</param>
		public static void WriteXml<T>(T t, string filename)
		{
			using (FileStream outFile = new FileStream(filename, FileMode.Create)) {
				WriteXml<T> (outFile, t, null, false);
			}
		}
		/// <summary>
		/// Write XML serialization to a stream.
		/// </summary>
		/// <param name="stream">Stream.</param>
		/// <param name="t">T object to write.</param>
		/// <typeparam name="T">1st type parameter.</typeparam>
		public static void WriteXml<T>(Stream stream, T t, XmlSerializerNamespaces namespaces, bool omitXmlDeclaration)
		{
			XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.OmitXmlDeclaration = omitXmlDeclaration;
			settings.Indent = true;
			// The output is indented for readability. The declaration is left out only when
			// omitXmlDeclaration is true.
			XmlWriter tWriter = XmlWriter.Create(stream, settings);
			xmlSerializer.Serialize(tWriter, t, namespaces);
		}
		/// <summary>
		/// Write this object to a string as xml.
		/// </summary>
		/// <returns>The xml string.</returns>
		public static string WriteXmlToString<T>(T t, XmlSerializerNamespaces namespaces, bool omitXmlDeclaration)
		{
			MemoryStream memoryStream = new MemoryStream ();
			WriteXml<T>(memoryStream, t, namespaces, omitXmlDeclaration);
			// Writing leaves the position at the end of the buffer, so rewind it or ReadToEnd
			// would return an empty string.
			memoryStream.Seek (0, SeekOrigin.Begin);
			return new StreamReader (memoryStream).ReadToEnd ();
		}
		/// <summary>
		/// Write this object to a string as xml.
		/// </summary>
		/// <returns>The xml string.</returns>
		public static string WriteXmlToString<T>(T t)
		{
			XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces ();
			// An empty prefix mapped to an empty namespace stops the serializer from adding the
			// default xmlns:xsi and xmlns:xsd attributes to the root element.
			namespaces.Add ("", "");
			return WriteXmlToString<T>(t, namespaces, true);
		}

		public static void WriteCompressedXml<T>(T t, string filename)
		{
			// The gzip stream is disposed before the file so its remaining data and footer reach
			// the file.
			using (FileStream outFile = new FileStream(filename, FileMode.Create))
			using (GZipStream compressed = new GZipStream(outFile, CompressionLevel.Optimal)) {
				WriteXml<T> (compressed, t, null, false);
			}
		}
	}
}
