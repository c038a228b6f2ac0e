/*
 * Pairs a data field name, used as a key into the values parsed from an email body, with the
 * contact field name that value is written to.
 */
namespace IxviVex.LeadCapture
{
    public class FieldMapping
    {
        private string dataFieldNameValue;
        private string actFieldNameValue;

        public string dataFieldName { get { return dataFieldNameValue; } set { this.dataFieldNameValue = value; } }
        public string actFieldName { get { return actFieldNameValue; } set { this.actFieldNameValue = value; } }
    }
}
