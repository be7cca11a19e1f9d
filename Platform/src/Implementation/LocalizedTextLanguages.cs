/*
 * An XML root named Localization that holds a Languages wrapper element, inside which each
 * LocalizedTextLanguage is written as a Language element.
 */
namespace Platform.Implementation
{
    using System;
    using System.Xml.Serialization;

    [Serializable]
    [XmlRoot("Localization")]
    public class LocalizedTextLanguages
    {
        [XmlArray("Languages")]
        [XmlArrayItem("Language", typeof(LocalizedTextLanguage))]
        public LocalizedTextLanguage[] Languages
        {
            get;
            set;
        }
    }
}
