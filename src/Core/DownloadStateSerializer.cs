/*
 * Saves and loads a tree of downloads as XML with DataContractSerializer, with IDownloadItem as
 * the root type.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;
using DraneRia.ContainerParser;

namespace DraneRia.Core
{
    public class DownloadStateSerializer
    {
        private static List<System.Type> _typeList = new List<System.Type>
        {
            typeof(DownloadItem), typeof(DownloadManager), typeof(DownloadContainer), typeof(DownloadManagerSequential), typeof(M3U8Parser)
        };

        /// <summary>
        /// Every concrete type in the tree, including any parser, must be in this list, or writing
        /// or reading the tree fails. Both methods use the same list.
        /// </summary>
        public static List<System.Type> TypeList { get { return _typeList; } set { _typeList = value; } }

        public static void Serialize(IDownloadItem downloads, string fileName)
        {
            // FileMode.Create overwrites any existing file.
            using (var fileStream = new FileStream(fileName, FileMode.Create))
                new DataContractSerializer(typeof(IDownloadItem), _typeList).WriteObject(fileStream, downloads);
        }

        public static IDownloadItem Deserialize(string fileName)
        {
            using (var stream = new FileStream(fileName, FileMode.Open))
            using (var reader = XmlDictionaryReader.CreateTextReader(stream, new XmlDictionaryReaderQuotas()))
                return (IDownloadItem)new DataContractSerializer(typeof(IDownloadItem), _typeList).ReadObject(reader, true);
        }
    }
}
