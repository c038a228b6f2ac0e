/*
 * Maps an XML "categories" document in the CategoryList.xsd namespace to an object through
 * XmlSerializer, with "category" elements becoming the Categories list and the default,
 * lastSavedSession and lastSavedTime attributes becoming properties. Each setter stores its value
 * and then raises PropertyChanged with that property's name. Load builds an instance from a
 * reader, and Save writes the current one out.
 */
namespace Microsoft.Exchange.UserConfiguration
{
    using System;
    using System.IO;
    using System.Xml.Serialization;
    
    
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="CategoryList.xsd")]
    [System.Xml.Serialization.XmlRootAttribute("categories", Namespace="CategoryList.xsd", IsNullable=false)]
    public class MasterCategoryList : System.ComponentModel.INotifyPropertyChanged {
        
        /// <summary>
        /// Starts null, so Categories returns null until a list is assigned.
        /// </summary>
        private System.Collections.Generic.List<Category> categoryField;
        
        private System.Guid _DefaultField;
        
        /// <summary>
        /// Being a byte, lastSavedSession only holds 0 to 255.
        /// </summary>
        private byte _LastSavedSessionField;
        
        private System.DateTime _LastSavedTimeField;

		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

		[System.Xml.Serialization.XmlElementAttribute("category")]
		public System.Collections.Generic.List<Category> Categories
		{
			get
			{
				return this.categoryField;
			}
			set
			{
				this.categoryField = value;
				// Fires on every assignment, even when the value is unchanged.
				this.RaisePropertyChanged("Categories");
			}
		}
		
		[System.Xml.Serialization.XmlAttributeAttribute("default")]
		public System.Guid DefaultCategory
		{
			get
			{
				return this._DefaultField;
			}
			set
			{
				this._DefaultField = value;
				this.RaisePropertyChanged("DefaultCategory");
			}
		}
		
		[System.Xml.Serialization.XmlAttributeAttribute("lastSavedSession")]
		public byte LastSavedSession
		{
			get
			{
				return this._LastSavedSessionField;
			}
			set
			{
				this._LastSavedSessionField = value;
				this.RaisePropertyChanged("LastSavedSession");
			}
		}

		[System.Xml.Serialization.XmlAttributeAttribute("lastSavedTime")]
		public System.DateTime LastSavedTime
		{
			get
			{
				return this._LastSavedTimeField;
			}
			set
			{
				this._LastSavedTimeField = value;
				this.RaisePropertyChanged("LastSavedTime");
			}
		}

		protected void RaisePropertyChanged(string propertyName)
        {
            // Copying to a local first means a handler removed after the null check cannot cause a
            // null invocation.
            var propertyChanged = this.PropertyChanged;
            if (propertyChanged != null)
            {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }

		public static MasterCategoryList Load(TextReader reader)
		{
			XmlSerializer serializer = new XmlSerializer(typeof(MasterCategoryList));
			// XmlSerializer throws InvalidOperationException if the XML is malformed or its root
			// is not "categories" in this namespace.
			return (MasterCategoryList) serializer.Deserialize(reader);
		}
		public void Save(TextWriter writer)
		{
			XmlSerializer serializer = new XmlSerializer(typeof(MasterCategoryList));
			serializer.Serialize(writer, this);
		}
	}
}
