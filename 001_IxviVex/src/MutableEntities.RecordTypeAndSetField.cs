using Act.Framework;
using Act.Framework.MutableEntities;

namespace IxviVex
{
    public partial class MutableEntities
    {
        /// <summary>
        /// Wrapper for the entities of one record type.
        /// </summary>
        public MutableEntities(ActLibrary actlibrary, RecordType rt)
            : this(actlibrary)
        {
            recordType = rt;
        }

        /// <summary>
        /// Set any entity field through its field descriptor; with a formatString, a formattable value is stored as that
        /// formatted text.
        /// </summary>
        public void setField(MutableEntity entity, MutableEntityFieldDescriptor fd, object value, string formatString = null)
        {
            if (!string.IsNullOrEmpty(formatString) && value is System.IFormattable formattable)
            {
                value = formattable.ToString(formatString, null);
            }
            fd.SetValue(entity, value);
        }
    }
}
