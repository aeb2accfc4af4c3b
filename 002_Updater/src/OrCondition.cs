using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Linq;

namespace Updater
{
    /// <summary>
    /// Satisfied when at least one member is satisfied; saved to XML the same way as Conditions.
    /// </summary>
    public class OrCondition :ICondition, IXmlSerializable
    {
        private string name;
        private List<ICondition> orConditions;

        public OrCondition()
        {
            OrConditions = new List<ICondition>();
        }

        public override string Name { get => name; set => name = value; }

        internal override bool IsSatisfied
        {
            // Uses the members' IsSatisfied, not IsMet, so their RequiredResult is not applied
            // here. An empty list gives false.
            get => OrConditions.Any (c => c.IsSatisfied);
        }

        /// <summary>
        /// Gets/Sets the conditions that should be checked
        /// </summary>
        public List<ICondition> OrConditions { get => orConditions; set => orConditions = value; }

        XmlSchema IXmlSerializable.GetSchema()
        {
            return null;
        }

        void IXmlSerializable.ReadXml(XmlReader reader)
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
            reader.ReadStartElement("OrConditions");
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
                XmlSerializer xmlser = new XmlSerializer(condType);
                    // Add it to our OrConditions list
                    reader.ReadStartElement("Condition");
                    OrConditions.Add((ICondition) xmlser.Deserialize(reader));
                
                reader.ReadEndElement();
            }
            reader.Read();   // skip OrConditions
            reader.ReadEndElement();
        }

        void IXmlSerializable.WriteXml(XmlWriter writer)
        {
            // Wrap in "OrConditions" element
            writer.WriteStartElement("OrConditions");

            foreach (var cond in OrConditions)
            {
               
                writer.WriteStartElement("Condition");
                // The assembly-qualified name lets Type.GetType resolve the type when read back.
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
