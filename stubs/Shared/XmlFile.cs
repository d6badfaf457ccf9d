// Stand-in for the maker's shared helpers library (Shared.Service): XML files read and written
// with XmlSerializer.
using System.IO;
using System.Xml.Serialization;
using Logger;

namespace Shared.Service
{
    public class XmlFileDecoder<T> where T : class
    {
        private readonly ILog _log;

        public XmlFileDecoder(ILog log)
        {
            _log = log;
        }

        public string FilePath { get; set; }

        /// <summary>
        /// Throws when the file is missing or is not a valid document of T.
        /// </summary>
        public T Decode()
        {
            _log.Debug($"Reading {FilePath}", nameof(Decode));
            using (var stream = File.OpenRead(FilePath))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
            }
        }
    }

    public class XmlFileEncoder<T> where T : class
    {
        private readonly ILog _log;

        public XmlFileEncoder(ILog log)
        {
            _log = log;
        }

        public string FilePath { get; set; }

        public void Encode(T value)
        {
            _log.Debug($"Writing {FilePath}", nameof(Encode));
            using (var stream = File.Create(FilePath))
            {
                new XmlSerializer(typeof(T)).Serialize(stream, value);
            }
        }
    }
}
