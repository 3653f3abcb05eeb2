/*
 * Lets a Dictionary be written and read by XmlSerializer as one <item> element per entry, each
 * holding a <key> element and a <value> element. AdditionalTypes is passed to the value serializer
 * so that derived value types can be read and written, and it must be set before either call. The
 * wrapper element itself is handled by the serializer that calls ReadXml and WriteXml.
 */
namespace SolviVia
{
    using System;
    using System.Xml;
    using System.Collections.Generic;
    using System.Xml.Serialization;
    using System.Xml.Schema;

    [XmlRoot("dictionary")]
    public class SerializableDictionary<TKey, TValue>: Dictionary<TKey, TValue>, IXmlSerializable
    {
        public Type[] AdditionalTypes;

        #region IXmlSerializable Members
        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(System.Xml.XmlReader reader)
        {
            XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
            XmlSerializer valueSerializer;

            if (AdditionalTypes != null)
                valueSerializer = new XmlSerializer(typeof(TValue), AdditionalTypes);
            else
                valueSerializer = new XmlSerializer(typeof(TValue));

            bool wasEmpty = reader.IsEmptyElement;
            // An empty wrapper such as <dictionary/> has no end tag, so once it has been read
            // there is nothing more to consume.
            reader.Read();

            if (wasEmpty) 
                return;

            while (reader.NodeType != System.Xml.XmlNodeType.EndElement)
            {
                reader.ReadStartElement("item");
                reader.ReadStartElement("key");
                TKey key = (TKey)keySerializer.Deserialize(reader);
                reader.ReadEndElement();
                reader.ReadStartElement("value");
                TValue value = (TValue)valueSerializer.Deserialize(reader);
                reader.ReadEndElement();
                // Entries are added to whatever the dictionary already holds, and a key that is
                // already present makes Add throw.
                this.Add(key, value);
                reader.ReadEndElement();
                // Skips whitespace so the loop test sees either the next item or the wrapper's end
                // tag.
                reader.MoveToContent();
            }
            reader.ReadEndElement();
            
        }

        public void WriteXml(System.Xml.XmlWriter writer)
        {
            XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
            XmlSerializer valueSerializer;

            if (AdditionalTypes != null)
                valueSerializer = new XmlSerializer(typeof(TValue), AdditionalTypes);
            else
                valueSerializer = new XmlSerializer(typeof(TValue));

            
            foreach (TKey key in this.Keys)
            {
                // No wrapper element is written here, because the caller has already opened it.
                writer.WriteStartElement("item");

                writer.WriteStartElement("key");
                keySerializer.Serialize(writer, key);
                writer.WriteEndElement();

                writer.WriteStartElement("value");
                TValue value = this[key];
                valueSerializer.Serialize(writer, value);
                writer.WriteEndElement();

                writer.WriteEndElement();
            }
        }
        #endregion
    }
}
