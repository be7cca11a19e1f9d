/*
 * One language block: Language becomes an attribute, and each LocalizedText becomes a repeated
 * Text element directly under it, with no wrapper.
 */
namespace Platform.Implementation
{
    using System;
    using System.Xml.Serialization;

    [Serializable]
    public class LocalizedTextLanguage
    {
        [XmlAttribute("Language")]
        public String Language
        {
            get;
            set;
        }

        [XmlElement("Text")]
        public LocalizedText[] Texts
        {
            get;
            set;
        }
    }
}
