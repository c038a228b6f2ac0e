/*
 * Wraps one dictionary from a string key to a list of field mappings, exposed as a single
 * read/write property.
 */
using System;
using System.Collections.Generic;

namespace IxviVex.LeadCapture
{
    public class EmailImportMappings
    {
        private Dictionary<String, List<FieldMapping>> mappingsValue;
        public Dictionary<String, List<FieldMapping>> mappings { get { return mappingsValue; } set { this.mappingsValue = value; } }
    }
}
