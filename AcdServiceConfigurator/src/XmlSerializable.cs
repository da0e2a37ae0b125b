using System;
using System.IO;
using System.Xml.Serialization;

namespace AcdServiceConfigurator
{
    /// <summary>
    /// Base of the classes that are stored as XML files.
    /// </summary>
    public abstract class XmlSerializable
    {
        /// <summary>
        /// Reads an object of the given type from the file. A missing or unreadable file gives null.
        /// </summary>
        public static object Load(Type type, string path)
        {
            try
            {
                using (var reader = new StreamReader(path))
                {
                    return new XmlSerializer(type).Deserialize(reader);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Writes this object to the file, creating its folder when it is missing.
        /// </summary>
        public void Save(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var writer = new StreamWriter(path))
            {
                new XmlSerializer(GetType()).Serialize(writer, this);
            }
        }
    }
}
