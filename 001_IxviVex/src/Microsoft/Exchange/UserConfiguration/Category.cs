namespace Microsoft.Exchange.UserConfiguration
{
    /// <summary>
    /// One "category" element of Outlook's master category list.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="CategoryList.xsd")]
    public class Category
    {
        /// <summary>
        /// XmlSerializer maps these three to attributes; a guid attribute that does not parse makes
        /// deserialization throw.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute("name")]
        public string Name { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute("color")]
        public int Color { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute("guid")]
        public System.Guid Guid { get; set; }
    }
}
