/*
 * Converts objects to and from XML strings with XmlSerializer. It also loads an XML file into an
 * XmlDocument while other processes may still have the file open.
 */
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace VALRELIO.Services.AccessGate.Common
{
    /// <summary>
    /// XML 序列化与读取
    /// </summary>
    public static class Xml
    {
        public static string SerializeToXmlStr<T>(T obj, bool omitXmlDeclaration)
        {
            var writer = new StringWriter();
            using (XmlWriter xmlWriter = XmlWriter.Create(writer, new XmlWriterSettings { OmitXmlDeclaration = omitXmlDeclaration, Indent = true }))
            {
                // The XmlWriter must be disposed before the StringWriter is read, because
                // disposing is what flushes its buffered output.
                new XmlSerializer(typeof(T)).Serialize(xmlWriter, obj);
            }
            return writer.ToString();
        }

        /// <summary>
        /// 以共享读写方式读取 XML 文件（文件可能正被其他进程写入）
        /// </summary>
        public static XmlDocument ShareReadFileXml(string path, Encoding encoding)
        {
            var doc = new XmlDocument();
            // FileShare.ReadWrite lets the open succeed even while another process holds the file
            // open for writing.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream, encoding ?? Encoding.UTF8))
            {
                doc.Load(reader);
            }
            return doc;
        }

        public static T XmlDeserialize<T>(string xml)
        {
            using (var reader = new StringReader(xml))
            {
                // Throws InvalidOperationException when the XML does not match the shape of T.
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}
