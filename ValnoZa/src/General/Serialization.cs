/*
 * Saves objects to files and loads them back, in two formats: DataContractSerializer over the
 * binary XML encoding, and XmlSerializer over text XML. The binary pair lets exceptions reach the
 * caller. The XML pair logs them instead, and the reader then returns default(T). Writers
 * overwrite any existing file at the path.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Serialization;

namespace ValnoZa.General
{
    public class Serialization
    {
        /// <summary>
        /// Binary serialization
        /// </summary>
        public static void WriteToBinaryFile<T>(string filePath, T objectToWrite)
        {
            // FileMode.Create truncates an existing file, and the writer is disposed before the
            // stream, so its output is flushed first.
            using (Stream stream = File.Open(filePath, FileMode.Create))
            using (XmlDictionaryWriter binaryWriter = XmlDictionaryWriter.CreateBinaryWriter(stream))
            {
                var serializer = new DataContractSerializer(typeof(T));
                serializer.WriteObject(binaryWriter, objectToWrite);
            }
        }
        /// <summary>
        /// Binary deserialization
        /// </summary>
        public static T ReadFromBinaryFile<T>(string filePath)
        {
            using (Stream stream = File.Open(filePath, FileMode.Open))
            using (XmlDictionaryReader binaryReader = XmlDictionaryReader.CreateBinaryReader(stream, XmlDictionaryReaderQuotas.Max))
            {
                // The object must have been written as the same type T, since the serializer is
                // built for typeof(T).
                var serializer = new DataContractSerializer(typeof(T));
                return (T)serializer.ReadObject(binaryReader);
            }
        }

        /// <summary>
        /// Serializes an object instance of type T to an XML file
        /// </summary>
        public static void WriteToXmlFile<T>(string filePath, T objectToWrite) where T : new()
        {
            TextWriter writer = null;
            try
            {
                var serializer = new XmlSerializer(typeof(T));
                writer = new StreamWriter(filePath);
                serializer.Serialize(writer, objectToWrite);
            }
            catch (Exception e)
            {
                Logger.GetInstance().Error("WriteToXmlFile: Exception: " + e.Message);
            }
            finally
            {
                // The finally block closes the writer even after a failed Serialize.
                if (writer != null)
                {
                    writer.Close();
                }
            }
        }

        /// <summary>
        /// Deserializes an XML file into an object instance of type T
        /// </summary>
        public static T ReadFromXmlFile<T>(string filePath) where T : new()
        {
            // Returned unchanged on failure: null for reference types.
            T serObject = default(T);

            TextReader reader = null;
            try
            {
                var serializer = new XmlSerializer(typeof(T));
                reader = new StreamReader(filePath);
                // With DTDs prohibited and no resolver, a document containing a DTD raises an
                // exception and default(T) is returned, rather than any external content being
                // loaded.
                var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                using (XmlReader xmlReader = XmlReader.Create(reader, settings))
                {
                    serObject = (T)serializer.Deserialize(xmlReader);
                }
            }
            catch (Exception e)
            {
                Logger.GetInstance().Error("ReadFromXmlFile: Exception: " + e.Message);
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
            }
            return serObject;
        }
    }
}
