namespace Updater
{
    using System;
    using System.Xml;
    using System.Xml.Schema;
    using System.Xml.Serialization;
    using System.Collections.Generic;

    public class Conditions : IXmlSerializable
	  {
        private List<ICondition> allConditions;

        public Conditions()
        {
            AllConditions = new List<ICondition>();
        }


      
        public List<ICondition> AllConditions { get => allConditions; set => allConditions = value; }

        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Expects the layout WriteXml produces: Conditions wrapping Condition elements, each with
        /// a Type attribute.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            // Empty element or skip it completely?
            reader.MoveToContent();
            // A self-closing element holds no conditions; consume it and keep the current list.
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }

            // The serializer's own element comes first; WriteXml's wrapper is inside it.
            reader.ReadStartElement();
            reader.ReadStartElement("Conditions");
            while (reader.IsStartElement("Condition"))
            {
                // Read the condition
                string type = reader.GetAttribute("Type");
                reader.MoveToContent();
                Type condType = Type.GetType(type, false);
                // Entries whose Type does not resolve to a concrete ICondition are not added.
                if (condType == null || condType.IsAbstract || !typeof(ICondition).IsAssignableFrom(condType))
                {
                    reader.Skip();
                    continue;
                }
                // A serializer for the concrete type is needed because ICondition is abstract.
                XmlSerializer xmlser = new XmlSerializer(condType);
                // Add it to our AllConditions list
                reader.ReadStartElement("Condition");
                AllConditions.Add((ICondition) xmlser.Deserialize (reader));
                  reader.ReadEndElement();
                }
             reader.Read();   // skip Conditions tag
             reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            // Wrap in "Conditions" element
            writer.WriteStartElement("Conditions");

            foreach (var cond in AllConditions)
            {
               
                writer.WriteStartElement("Condition");
                // The assembly-qualified name lets Type.GetType find the type on read, even
                // outside this assembly.
                string cValue = cond.GetType().AssemblyQualifiedName;
                writer.WriteAttributeString("Type", cValue);
                XmlSerializer ser = new XmlSerializer(cond.GetType());
                ser.Serialize(writer, cond);
                writer.WriteEndElement();
                
            }

            // A full end tag even with no conditions, so ReadXml finds the wrapper's end.
            writer.WriteFullEndElement();
        }
    }
}
