/*
 * An XML-serialized text entry: Name is written as an attribute and Text as a child element named
 * Text.
 */
namespace Platform.Implementation
{
    using System;
    using System.Xml.Serialization;

    [Serializable]
    public class LocalizedText
    {
        [XmlAttribute]
        public String Name
        {
            get;
            set;
        }

        public String Text
        {
            get;
            set;
        }
    }
}
