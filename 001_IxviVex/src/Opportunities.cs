/*
 * Reads and writes ACT! opportunity data: the product lines attached to an opportunity, their
 * custom fields, the eight opportunity user fields, detail notes, lookups, and sales processes and
 * stages. Product field access goes through descriptors. A name or "Table.Column" lookup resolves
 * a descriptor, or throws when nothing matches. Typed getters then read the raw value through that
 * descriptor and coerce it, falling back to a default for null or DBNull. setField converts
 * incoming objects or text according to the descriptor's ACT field type before writing. New
 * product lines only reach the database once they are linked to an opportunity and Update is
 * called, which the add_OpportunityProduct overloads do in one step.
 */
namespace IxviVex
{
    using System;
    using System.Windows.Forms;
    using System.Media;
    using System.Drawing;
    using System.Net.Mail;
    using System.Security.Cryptography;
    using System.Data;
    using System.ComponentModel;
    using Newtonsoft.Json;
    // ACT! API
    using Act.Framework;
    using Act.Framework.Opportunities;
    using Act.Framework.Companies;
    using Act.Framework.Contacts;
    using Act.Framework.CustomEntities;
    using Act.Framework.Database;
    using Act.Framework.Groups;
    using Act.Framework.Lookups;
    using Act.Framework.MutableEntities;
    using Act.Framework.Notes;
    using Act.Shared.Collections;
    using System.Net.Http;
    using System.Net.Http.Headers;

    /// <summary>
    /// Opportunity-specific helper built on MutableEntities with RecordType.Opportunity; actfwk, ac
    /// and getFieldDescriptor used below are reached through this object.
    /// </summary>
    public  class Opportunities : MutableEntities
    {
        /// <summary>
        /// The record type passed to the base tells it which entity this helper works on; no state
        /// of its own is set up here.
        /// </summary>
        public Opportunities(ActLibrary actLibrary) : base(actLibrary, RecordType.Opportunity)
        {
        }

        /// <summary>
        /// Sums the discount across every product line as (Price - DiscountPrice) * Quantity; for
        /// example Price 100, DiscountPrice 90 and Quantity 3 add 30. A null opportunity or one
        /// with no products gives 0.
        /// </summary>
        public decimal TotalDiscount(Opportunity opportunity)
        {
            decimal totalDiscount = 0;
            CustomEntityList<OpportunityProduct> prodList = null;
            if (opportunity != null)
            {
                prodList = opportunity.GetProducts(null);
                if (prodList != null && prodList.Count > 0)
                {
                    foreach (OpportunityProduct oppProd in prodList)
                    {
                        totalDiscount = totalDiscount + ((oppProd.Price - oppProd.DiscountPrice) * oppProd.Quantity);
                    }
                }
            }
            return totalDiscount;
        }

        /// <summary>
        /// Fetches by a one-element ID array and reads the first result without checking the count,
        /// so the caller must pass an ID that exists.
        /// </summary>
        public Opportunity getOppportunity(Guid _ID)
        {
            return (Opportunity)actfwk.Opportunities.GetOpportunitiesByID(null, new Guid[1] { _ID })[0];
        }

        public Product getProduct(string _Name)
        {
            return actfwk.Products.GetProductByName(_Name);
        }

        public Product getProductByItemNumber(string _ItemNumber)
        {
            // The lookup result is cast to Product, so an object of another type throws
            // InvalidCastException here.
            return (Product)actfwk.Products.GetProductByItemNumber(_ItemNumber);
        }

        /// <summary>
        /// Matches either the exact, case-sensitive "Table.Column" form or the display name
        /// ignoring case. Any exception in the loop is swallowed and replaced by the same not-found
        /// exception, which also happens when the matching descriptor is not a
        /// CustomEntityFieldDescriptor or when _FieldName is null. So callers only ever see the
        /// not-found exception from this method.
        /// </summary>
        public CustomEntityFieldDescriptor getOpportunityProductFieldDescriptor(string _FieldName)
        {
            try
            {
                Act.Framework.ComponentModel.DBFieldDescriptor[] descriptors = actfwk.Products.OpportunityProductManager.GetFieldDescriptors();
                for (int currentIndex = 0; currentIndex < descriptors.Length; currentIndex++)
                {
                    Act.Framework.ComponentModel.DBFieldDescriptor descriptor = descriptors[currentIndex];
                    if (descriptor.TableName + "." + descriptor.ColumnName == _FieldName
                        || _FieldName.ToLower() == descriptor.DisplayName.ToLower())
                    {
                        return (CustomEntityFieldDescriptor)descriptor;
                    }
                }
            }
            catch { }

            throw new Exception(string.Format("Failed to find requested field descriptor!  Requested Field: {0}", _FieldName));
        }

        /// <summary>
        /// Alias kept so callers have a single name for looking up a product field by display name;
        /// it goes through the display-name lookup below.
        /// </summary>
        public CustomEntityFieldDescriptor getProductFieldDescriptor(string _FieldName)
        {
            return getSuperProductFieldDescriptor(_FieldName);
        }

        /// <summary>
        /// Searches the opportunity product manager's custom entity descriptors for a display name
        /// equal to _FieldName, ignoring case. Descriptors whose DisplayName is null are stepped
        /// over instead of failing on ToLower. Like the method above, it never returns null: a miss
        /// or any exception inside the try ends in the not-found exception.
        /// </summary>
        public CustomEntityFieldDescriptor getSuperProductFieldDescriptor(string _FieldName)
        {
            CustomEntityFieldDescriptor[] productFieldDescriptors;
            CustomEntityFieldDescriptor fieldDescriptor = null;
            try
            {
                int currentIndex;
                actfwk.Products.GetFieldDescriptors();
                productFieldDescriptors = actfwk.Products.OpportunityProductManager.GetCustomEntityFieldDescriptors();
                currentIndex = 0;
                while (currentIndex < productFieldDescriptors.Length)
                {
                    fieldDescriptor = productFieldDescriptors[currentIndex];
                    // Both branches must advance the index before continuing, or the while loop
                    // would never end on a descriptor without a display name.
                    if (fieldDescriptor.DisplayName == null)
                    {
                        currentIndex++;
                        continue;
                    }
                    if (_FieldName.ToLower() == fieldDescriptor.DisplayName.ToLower())
                    {
                        return fieldDescriptor;
                    }
                    currentIndex++;
                }
            }
            catch { }
            throw new Exception(string.Format("Failed to find requested field descriptor!  Requested Field: {0}", _FieldName));
        }

        /// <summary>
        /// Matches only the exact "Table.Column" form and is case-sensitive, so "Table.column" does
        /// not find "Table.Column". Display names are not considered.
        /// </summary>
        public CustomEntityFieldDescriptor getProductFieldDescriptor_ByColumnName(string _FieldName)
        {
            CustomEntityFieldDescriptor[] productFieldDescriptors;
            CustomEntityFieldDescriptor fieldDescriptor = null;
            try
            {
                int currentIndex;
                productFieldDescriptors = actfwk.Products.OpportunityProductManager.GetCustomEntityFieldDescriptors();
                for (currentIndex = 0; currentIndex < productFieldDescriptors.Length; currentIndex++)
                {
                    fieldDescriptor = productFieldDescriptors[currentIndex];
                    if (_FieldName == string.Format("{0}.{1}", fieldDescriptor.TableName, fieldDescriptor.ColumnName))
                    {
                        return fieldDescriptor;
                    }
                }
            }
            catch { }
            throw new Exception(string.Format("Failed to find requested field descriptor!  Requested Field: {0}", _FieldName));
        }


        /// <summary>
        /// Resolves the field through getFieldDescriptor rather than through the product descriptor
        /// lookups the other string overloads use.
        /// </summary>
        public DateTime getProductField_DateTime(OpportunityProduct _OppProduct, string _FieldName)
        {
            MutableEntityFieldDescriptor field = getFieldDescriptor(_FieldName);
            return this.getProductField_DateTime(_OppProduct, field);
        }

        /// <summary>
        /// Gives DateTime.MinValue when the product, descriptor or value is missing or DBNull. A
        /// stored DateTime is returned as is. A string is parsed with DateTime.TryParse under the
        /// current culture, and any other value type also ends at MinValue, so callers test for
        /// MinValue to detect "no date".
        /// </summary>
        public DateTime getProductField_DateTime(OpportunityProduct _OppProduct, MutableEntityFieldDescriptor _FieldDescriptor)
        {
            object fieldValue = null;
            DateTime returnValue;
            if (_OppProduct != null && _FieldDescriptor != null)
            {
                fieldValue = _FieldDescriptor.GetValue(_OppProduct);
            }
            if (fieldValue != null && fieldValue != System.DBNull.Value)
            {
                if (fieldValue.GetType() == typeof(DateTime))
                {
                    return (DateTime)fieldValue;
                }
                if (fieldValue.GetType() == typeof(String) && DateTime.TryParse(fieldValue.ToString(), out returnValue))
                {
                    return returnValue;
                }
            }
            return DateTime.MinValue;
        }


        /// <summary>
        /// Resolves the descriptor through getOpportunityProductFieldDescriptor, so an unknown
        /// field name throws rather than returning an empty string. A null product gives
        /// string.Empty without any lookup.
        /// </summary>
        public string getProductField_String(OpportunityProduct _OppProduct, string _FieldName, bool _LongDateFormat = false)
        {
            CustomEntityFieldDescriptor fieldDescriptor = null;
            object _FieldValue;
            DateTime dateTime;
            decimal amount;

            if (_OppProduct != null)
            {
                //Get the corresponding field descriptor of the product
                fieldDescriptor = this.getOpportunityProductFieldDescriptor(_FieldName);

                _FieldName = fieldDescriptor.DisplayName;
                _FieldValue = fieldDescriptor.GetValue(_OppProduct);

                //Check for Date or DateTime value, otherwise return the string format
                if (_FieldValue != null)
                {
                    // Date and annual-event fields holding a DateTime are formatted either as
                    // "dddd, MMMM d, yyyy" (weekday, full month name, day, four-digit year) or as
                    // the culture's short date. Other field types fall through to ToString.
                    if ((fieldDescriptor.ACTFieldType == FieldDataType.Date || fieldDescriptor.ACTFieldType == FieldDataType.AnnualEvent) && _FieldValue.GetType() == typeof(DateTime))
                    {
                        if (_LongDateFormat)
                        {
                            dateTime = (DateTime)_FieldValue;
                            return dateTime.ToString("dddd, MMMM d, yyyy");
                        }
                        else
                        {
                            dateTime = (DateTime)_FieldValue;
                            return dateTime.ToShortDateString();
                        }
                    }
                    // Currency is fixed to two decimals with no currency symbol, for example 12.5
                    // becomes "12.50".
                    if (fieldDescriptor.ACTFieldType == FieldDataType.Currency && _FieldValue.GetType() == typeof(decimal))
                    {
                        amount = (decimal)_FieldValue;
                        return amount.ToString("0.00");
                    }
                }
                // A DBNull value and a null value both become an empty string; everything else
                // uses its own ToString.
                if (_FieldValue != System.DBNull.Value)
                {
                    if (_FieldValue != null)
                    {
                        return _FieldValue.ToString();
                    }
                }
                return "";
            }

            return string.Empty;
        }

        /// <summary>
        /// Produces text for HTML output. If the value contains Environment.NewLine, each one
        /// becomes "&lt;br/&gt;". Only when there is no newline are doubled double-quotes collapsed
        /// to a single quote, so a value with both keeps its doubled quotes.
        /// </summary>
        public string getProductField_StringHTML(OpportunityProduct _OppProduct, CustomEntityFieldDescriptor _FieldDescriptor, string _StringFormat = null)
        {
            string value = this.getProductField_String(_OppProduct, _FieldDescriptor, _StringFormat);
            if (!string.IsNullOrEmpty(value))
            {
                if (value.Contains(Environment.NewLine))
                {
                    value = value.Replace(Environment.NewLine, "<br/>");
                }
                else if (value.Contains("\"\""))
                {
                    value = value.Replace("\"\"", "\"");
                }
            }
            return value;
        }

        /// <summary>
        /// Formats a value by its descriptor's ACT field type. Date and AnnualEvent become a short
        /// date, Time a short time, DateTime the default DateTime text, and Currency "0.00". The
        /// date types require the value's exact type to be DateTime, while Time and DateTime accept
        /// any value that is a DateTime. The _StringFormat argument does not affect the result.
        /// </summary>
        public string getProductField_String(OpportunityProduct _OppProduct, CustomEntityFieldDescriptor _FieldDescriptor, string _StringFormat = null)
        {
            object _FieldValue = null;
            DateTime dateTime;
            decimal amount;

            if (_OppProduct != null && _FieldDescriptor != null)
            {
                _FieldValue = this.getProductField(_OppProduct, _FieldDescriptor);

                if (_FieldValue != null)
                {
                    if ((_FieldDescriptor.ACTFieldType == FieldDataType.Date || _FieldDescriptor.ACTFieldType == FieldDataType.AnnualEvent) && _FieldValue.GetType() == typeof(DateTime))
                    {
                        dateTime = (DateTime)_FieldValue;
                        return dateTime.ToShortDateString();
                    }
                    else if (_FieldDescriptor.ACTFieldType == FieldDataType.Time && _FieldValue is DateTime)
                    {
                        dateTime = (DateTime)_FieldValue;
                        return dateTime.ToShortTimeString();
                    }
                    else if (_FieldDescriptor.ACTFieldType == FieldDataType.DateTime && _FieldValue is DateTime)
                    {
                        dateTime = (DateTime)_FieldValue;
                        return dateTime.ToString();
                    }
                    else if (_FieldDescriptor.ACTFieldType == FieldDataType.Currency && _FieldValue.GetType() == typeof(decimal))
                    {
                        amount = (decimal)_FieldValue;
                        return amount.ToString("0.00");
                    }
                }
                if (_FieldValue == System.DBNull.Value || _FieldValue == null)
                    return "";
                return _FieldValue.ToString();
            }

            return string.Empty;
        }

        /// <summary>
        /// Central raw read used by the typed getters. It returns whatever the descriptor yields,
        /// which may be DBNull, and returns null when either argument is null.
        /// </summary>
        public object getProductField(OpportunityProduct _OppProduct, CustomEntityFieldDescriptor _FieldDescriptor)
        {
            if (_FieldDescriptor != null && _OppProduct != null)
            {
                return _FieldDescriptor.GetValue(_OppProduct);
            }
            return null;
        }

        /// <summary>
        /// The field is looked up by display name, so an unknown name throws before any value is
        /// read.
        /// </summary>
        public int? getProductField_IntN(OpportunityProduct oppProduct, string fieldName)
        {
            return this.getProductField_IntN(oppProduct, this.getProductFieldDescriptor(fieldName));
        }

        /// <summary>
        /// An int in a Number field is returned as is. A decimal in a Currency or Decimal field
        /// goes through Convert.ToInt32, which rounds to the nearest integer with ties to even: 2.5
        /// gives 2 and 3.5 gives 4.
        /// </summary>
        public int? getProductField_IntN(OpportunityProduct _OppProduct, CustomEntityFieldDescriptor _FieldDescriptor)
        {
            if (_FieldDescriptor != null && _OppProduct != null)
            {
                object _FieldValue = _FieldDescriptor.GetValue(_OppProduct);

                if (_FieldValue != null)
                {
                    if (_FieldDescriptor.ACTFieldType == FieldDataType.Number && (_FieldValue is int))
                    {
                        return (int)_FieldValue;
                    }
                    else if ((_FieldDescriptor.ACTFieldType == FieldDataType.Currency || _FieldDescriptor.ACTFieldType == FieldDataType.Decimal))
                    {
                        if (_FieldValue is decimal)
                        {
                            return System.Convert.ToInt32(_FieldValue);
                        }
                    }
                }


                // Any other non-null, non-DBNull value is unboxed straight to int, which throws
                // InvalidCastException unless the boxed value really is an int. DBNull and null
                // give null.
                if (_FieldValue != System.DBNull.Value && _FieldValue != null)
                {
                    return (int)_FieldValue;
                }
            }
            return null;
        }


        /// <summary>
        /// An unknown field name throws during the descriptor lookup. A missing or DBNull value
        /// comes back as 0.
        /// </summary>
        public decimal getProductField_Decimal(OpportunityProduct _OppProduct, string _FieldName)
        {
            CustomEntityFieldDescriptor field = this.getProductFieldDescriptor(_FieldName);
            return this.getProductField_Decimal(_OppProduct, field);
        }


        public decimal? getProductField_DecimalN(OpportunityProduct _OppProduct, string _FieldName)
        {
            CustomEntityFieldDescriptor field = this.getProductFieldDescriptor(_FieldName);
            // The result is never null. A missing value comes back as 0, not null.
            return this.getProductField_Decimal(_OppProduct, field);
        }

        /// <summary>
        /// The decimal overload called here already returns a plain decimal, so the HasValue check
        /// always passes. _DefaultValue only comes back when that overload returns it, that is,
        /// when the product is null.
        /// </summary>
        public decimal getProductField_Decimal(OpportunityProduct _OppProduct, string _FieldName, decimal _DefaultValue)
        {
            CustomEntityFieldDescriptor field = this.getProductFieldDescriptor(_FieldName);
            decimal? returnValue;

            returnValue = this.getProductField_Decimal(_OppProduct, field, _DefaultValue);
            if (returnValue.HasValue)
            {
                return returnValue.Value;
            }
            return _DefaultValue;
        }


        /// <summary>
        /// The default applies only when the descriptor or product is null. A present field whose
        /// value is null or DBNull gives 0, not the default. A decimal in a Decimal or Currency
        /// field is returned. Any other value is unboxed to decimal and throws InvalidCastException
        /// unless it is a boxed decimal.
        /// </summary>
        public decimal getProductField_Decimal(OpportunityProduct _OppProduct, CustomEntityFieldDescriptor _FieldDescriptor, decimal _DefaultValue)
        {
            object fieldValue = null;

            if (_FieldDescriptor != null && _OppProduct != null)
            {
                fieldValue = this.getProductField(_OppProduct, _FieldDescriptor);

                if (fieldValue != null)
                {
                    if (_FieldDescriptor.ACTFieldType == FieldDataType.Decimal && fieldValue is decimal)
                    {
                        return (decimal)fieldValue;
                    }

                    if ((_FieldDescriptor.ACTFieldType == FieldDataType.Currency || _FieldDescriptor.ACTFieldType == FieldDataType.Decimal) && fieldValue is decimal)
                    {
                        return Convert.ToDecimal(fieldValue);
                    }
                }
                if (fieldValue == System.DBNull.Value || fieldValue == null)
                {
                    return decimal.Zero;
                }
                return (decimal)fieldValue;
            }
            return _DefaultValue;
        }

        /// <summary>
        /// Same coercion as the overload above, but with 0 in place of a caller-supplied default,
        /// so a missing argument and an empty field both read as 0.
        /// </summary>
        public decimal getProductField_Decimal(OpportunityProduct _OppProduct, CustomEntityFieldDescriptor _FieldDescriptor)
        {
            object fieldValue = null;

            if (_FieldDescriptor != null && _OppProduct != null)
            {
                fieldValue = this.getProductField(_OppProduct, _FieldDescriptor);

                if (fieldValue != null)
                {
                    if (_FieldDescriptor.ACTFieldType == FieldDataType.Decimal && fieldValue is decimal)
                    {
                        return (decimal)fieldValue;
                    }

                    if ((_FieldDescriptor.ACTFieldType == FieldDataType.Currency || _FieldDescriptor.ACTFieldType == FieldDataType.Decimal) && fieldValue is decimal)
                    {
                        return Convert.ToDecimal(fieldValue);
                    }
                }
                if (fieldValue == System.DBNull.Value || fieldValue == null)
                {
                    return decimal.Zero;
                }
                return (decimal)fieldValue;
            }
            return decimal.Zero;
        }

        /// <summary>
        /// An empty or null name gives false without any lookup. Otherwise an unknown name throws
        /// from the descriptor lookup.
        /// </summary>
        public bool getProductField_Bool(OpportunityProduct _OppProduct, string _FieldName)
        {
            CustomEntityFieldDescriptor _FieldDescriptor = null;
            object _FieldValue = null;
            bool returnValue;

            // Try to get the value using the normal field name
            if (!String.IsNullOrEmpty(_FieldName))
            {
                _FieldDescriptor = this.getProductFieldDescriptor(_FieldName);
                if (_FieldDescriptor != null && _OppProduct != null)
                {
                    _FieldValue = this.getProductField(_OppProduct, _FieldDescriptor);
                }
            }
            // A stored bool is returned directly. Anything else goes through bool.TryParse of its
            // text, which accepts only "true" or "false" in any case, so "yes", "1" and DBNull
            // (whose text is empty) all read as false.
            if (_FieldValue != null)
            {
                if (_FieldValue is bool)
                {
                    return (bool)_FieldValue;
                }
                if (bool.TryParse(_FieldValue.ToString(), out returnValue))
                {
                    return returnValue;
                }
            }
            return false;
        }

        /// <summary>
        /// A null descriptor makes getProductField return null, so the result is false rather than
        /// an exception.
        /// </summary>
        public bool getProductField_Bool(OpportunityProduct _OppProduct, CustomEntityFieldDescriptor _FieldDescriptor)
        {
            object fieldValue;
            bool returnValue;

            if (_OppProduct != null)
            {
                fieldValue = this.getProductField(_OppProduct, _FieldDescriptor);

                if (fieldValue != null)
                {
                    if (fieldValue is bool)
                        return (bool)fieldValue;

                    if (bool.TryParse(fieldValue.ToString(), out returnValue))
                    {
                        return returnValue;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Falls back to defaultValue only when the value reads as null, that is, when it is empty
        /// or DBNull.
        /// </summary>
        public int getProductField_Int(OpportunityProduct oppProduct, string fieldname, int defaultValue)
        {
            int? returnValue = getProductField_IntN(oppProduct, fieldname);
            if (returnValue.HasValue)
            {
                return returnValue.Value;
            }
            return defaultValue;
        }


        public int getProductField_Int(OpportunityProduct _OppProduct, CustomEntityFieldDescriptor _FieldDescriptor, int _DefaultValue)
        {
            int? returnValue = this.getProductField_IntN(_OppProduct, _FieldDescriptor);

            if (returnValue.HasValue)
            {
                return returnValue.Value;
            }
            return _DefaultValue;
        }


        /// <summary>
        /// A "Manager" name is handled before any descriptor lookup. It looks for a user by the
        /// value's text and makes that user the record manager, or leaves the record unchanged when
        /// none is found, and returns without writing any field. Other names resolve by display
        /// name and then go through setField.
        /// </summary>
        public void setProductField(OpportunityProduct _Product, string _FieldName, object _FieldValue)
        {
            try
            {
                if (_FieldName == "Manager" && _FieldValue != null && !string.IsNullOrEmpty(_FieldValue.ToString()))
                {
                    Act.Framework.Users.User newUser = ac.Users.getUser(null, _FieldValue.ToString(), false);

                    if (newUser != null)
                    {
                        _Product.SetRecordManager(newUser);
                    }

                    return;
                }

                CustomEntityFieldDescriptor fieldDescriptor = this.getSuperProductFieldDescriptor(_FieldName);
                if (fieldDescriptor != null)
                {
                    if (_FieldValue != null)
                    {
                        this.setField(_Product, fieldDescriptor, _FieldValue);
                    }
                    else
                    {
                        this.setField(_Product, fieldDescriptor, "");
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure, including an unknown field or a conversion error in setField, is
                // rethrown as a new Exception whose message names the field. Only the inner
                // message text is carried over; the original exception is not attached as
                // InnerException.
                throw new Exception(string.Format("getProductFieldDescriptor({0}): {1}", _FieldName, e.Message));
            }
        }

        /// <summary>
        /// Same write path as the name-based overload, but without the "Manager" check up front. A
        /// descriptor whose display name is "Manager" is still handled inside setField.
        /// </summary>
        public void setProductField(OpportunityProduct _Product, CustomEntityFieldDescriptor _FieldDescriptor, object _FieldValue)
        {
            try
            {
                if (_FieldDescriptor != null)
                {
                    if (_FieldValue != null)
                    {
                        setField(_Product, _FieldDescriptor, _FieldValue);
                    }
                    else
                    {
                        setField(_Product, _FieldDescriptor, "");
                    }
                }
            }
            catch (Exception e)
            {
                throw new Exception(string.Format("Failed to set product field.  {0}", e.Message));
            }
        }

        /// <summary>
        /// Converts _FieldValue to the form the descriptor's ACT field type expects and writes it
        /// to the product. Null and empty text both clear the field with an empty string. This
        /// method does not call Update, so saving is left to the caller.
        /// </summary>
        public void setField(OpportunityProduct _Product, CustomEntityFieldDescriptor _FieldDescriptor, object _FieldValue)
        {
            if (_FieldDescriptor != null)
            {
                if (_FieldValue == null)
                {
                    _FieldDescriptor.SetValue(_Product, "");
                    return;
                }

                string fieldValueStr = _FieldValue.ToString();

                if (fieldValueStr == string.Empty)
                {
                    _FieldDescriptor.SetValue(_Product, "");
                    return;
                }

                fieldValueStr = _FieldValue.ToString();

                // The record manager is not an ordinary field value. It is set through
                // SetRecordManager, and only when a user matching the text is found.
                if (_FieldDescriptor.DisplayName == "Manager")
                {
                    Act.Framework.Users.User newUser = ac.Users.getUser(null, fieldValueStr, false);

                    if (newUser != null)
                    {
                        _Product.SetRecordManager(newUser);
                    }

                    return;
                }

                var fieldType = _FieldDescriptor.ACTFieldType;

                switch (fieldType)
                {
                    // Text that bool.TryParse accepts is used as is. Otherwise only "yes" in any
                    // case means true, so "Yes" gives true and "no", "1" or "Y" give false.
                    case Act.Framework.Database.FieldDataType.Boolean:

                        bool b;

                        if (bool.TryParse(fieldValueStr.ToString(), out b))
                        {
                            _FieldDescriptor.SetValue(_Product, b);
                        }
                        else
                        {
                            if (string.Compare(fieldValueStr.ToLower(), "yes") == 0)
                            {
                                _FieldDescriptor.SetValue(_Product, true);
                            }
                            else
                            {
                                _FieldDescriptor.SetValue(_Product, false);
                            }
                        }

                        return;

                    case Act.Framework.Database.FieldDataType.Character:
                    case Act.Framework.Database.FieldDataType.InitialCaps:
                    case Act.Framework.Database.FieldDataType.Lowercase:
                    case Act.Framework.Database.FieldDataType.Uppercase:

                        // The descriptor must carry a StringSizeAttribute. Text longer than its
                        // Size is cut to fit: with Size 10, a 12-character value keeps its first
                        // 10 characters.
                        Act.Framework.MutableEntities.StringSizeAttribute attrib = (Act.Framework.MutableEntities.StringSizeAttribute)_FieldDescriptor.Attributes[typeof(Act.Framework.MutableEntities.StringSizeAttribute)];

                        if (attrib.Size >= fieldValueStr.Length)
                        {
                            _FieldDescriptor.SetValue(_Product, fieldValueStr);
                        }
                        else
                        {
                            fieldValueStr = fieldValueStr.Substring(0, attrib.Size);
                            _FieldDescriptor.SetValue(_Product, fieldValueStr);
                        }
                        return;

                    case Act.Framework.Database.FieldDataType.Number:
                        // The literal text "<clear>" empties a numeric field.
                        if (fieldValueStr == "<clear>")
                        {
                            _FieldDescriptor.SetValue(_Product, "");
                        }
                        else if (typeof(int) == _FieldValue.GetType())
                        {
                            int integerValue = (int)_FieldValue;

                            // Int32.MinValue and Int32.MaxValue passed as ints are treated as "no
                            // value" and clear the field instead of being stored.
                            if (integerValue == Int32.MinValue || integerValue == Int32.MaxValue)
                            {
                                _FieldDescriptor.SetValue(_Product, "");
                            }
                            else
                            {
                                _FieldDescriptor.SetValue(_Product, _FieldValue);
                            }
                        }
                        else
                        {
                            // Text has trailing '%' signs removed and is converted with
                            // Convert.ToDecimal under the current culture. The cast to int then
                            // truncates toward zero, so "12.9%" stores 12 and "-3.7" stores -3.
                            // Text that is not numeric throws FormatException out of this method.
                            string amt = fieldValueStr.TrimEnd('%');
                            decimal decValue = Convert.ToDecimal(amt);
                            int integerValue = (int)decValue;
                            _FieldDescriptor.SetValue(_Product, integerValue);
                        }

                        break;

                    case Act.Framework.Database.FieldDataType.Currency:
                    case Act.Framework.Database.FieldDataType.Decimal:

                        // "<clear>" empties the field. A decimal is written unchanged, and a
                        // double is converted to decimal first.
                        if (fieldValueStr == "<clear>")
                        {
                            _FieldDescriptor.SetValue(_Product, "");
                        }
                        else if (typeof(decimal) == _FieldValue.GetType())
                        {
                            _FieldDescriptor.SetValue(_Product, _FieldValue);
                        }
                        else if (typeof(double) == _FieldValue.GetType())
                        {
                            _FieldDescriptor.SetValue(_Product, Convert.ToDecimal(_FieldValue));
                        }
                        else
                        {
                            // Double-quote characters and trailing '%' are stripped before
                            // conversion, so "\"12.50%\"" stores 12.50. Anything still not numeric
                            // throws FormatException.
                            fieldValueStr = fieldValueStr.Replace("\"", "").Replace("\"", "").TrimEnd('%');
                            _FieldDescriptor.SetValue(_Product, Convert.ToDecimal(fieldValueStr));
                        }
                        break;


                    case Act.Framework.Database.FieldDataType.DateTime:
                    case Act.Framework.Database.FieldDataType.Date:
                    case Act.Framework.Database.FieldDataType.AnnualEvent:
                        System.Globalization.CultureInfo cultureInfo;
                        cultureInfo = new System.Globalization.CultureInfo("en-US", true);

                        try
                        {
                            // A DateTime equal to DateTime.MinValue is not written directly. Like
                            // any other non-numeric value it falls through to the text parse in
                            // the last branch.
                            if (typeof(DateTime) == _FieldValue.GetType() && (DateTime)_FieldValue != DateTime.MinValue)
                            {
                                _FieldDescriptor.SetValue(_Product, _FieldValue);
                            }
                            else if (_FieldValue is double)
                            {
                                _FieldDescriptor.SetValue(_Product, DateTime.FromOADate((double)_FieldValue));
                            }
                            else if (_FieldValue is decimal)
                            {
                                double val = Convert.ToDouble((decimal)_FieldValue);
                                _FieldDescriptor.SetValue(_Product, DateTime.FromOADate(val));
                            }
                            else
                            {
                                // Text is handed to ac.parseDate. When that yields no value, the
                                // field is cleared rather than left as it was.
                                DateTime? dateVal = ac.parseDate(fieldValueStr);

                                if (dateVal.HasValue)
                                    _FieldDescriptor.SetValue(_Product, dateVal.Value);
                                else
                                    _FieldDescriptor.SetValue(_Product, "");
                            }
                        }
                        catch { }


                        break;


                    case Act.Framework.Database.FieldDataType.PhoneNumber:
                        Act.Framework.Phones.PhoneNumberFieldDescriptor fd;
                        string country;
                        string phoneNumber;
                        string formattedNumber;
                        // Phone fields are written through the phone manager's own descriptor,
                        // found by "Table.Column". The number is formatted for the country the
                        // phone manager reports for this product before it is stored.
                        fd = actfwk.PhoneManager.GetPhoneNumberFieldDescriptor(_FieldDescriptor.TableName + "." + _FieldDescriptor.ColumnName);
                        country = actfwk.PhoneManager.CountryNameFromEntity(_Product);
                        phoneNumber = fieldValueStr;
                        formattedNumber = ac.formatPhone(phoneNumber, country, false);

                        fd.SetValue(_Product, formattedNumber);

                        break;


                    default:

                        // All remaining field types are stored as the value's text.
                        _FieldDescriptor.SetValue(_Product, fieldValueStr);
                        break;
                }
            }
        }

        /// <summary>
        /// Delegates with an empty item number and zero discount. As in the overload below, the
        /// product is only saved when an opportunity is given.
        /// </summary>
        public OpportunityProduct new_OpportunityProduct(string _Name, decimal _Cost, decimal _Price, decimal _Quantity, Opportunity opportunity = null)
        {
            return new_OpportunityProduct( _Name, "",_Cost, _Price, _Quantity, decimal.Zero, opportunity);
        }

        /// <summary>
        /// Creates and fills a product line. Only when an opportunity is given is it linked and
        /// saved with Update. Otherwise the caller gets an unsaved entity and must link it and call
        /// Update, as add_OpportunityProduct does.
        /// </summary>
        public OpportunityProduct new_OpportunityProduct(string _Name, string _ItemNumber, decimal _Cost, decimal _Price, decimal _Quantity, decimal _Discount, Opportunity opportunity = null)
        {
            OpportunityProduct newOppProd = actfwk.Products.OpportunityProductManager.CreateCustomEntity();

            newOppProd.Name = _Name;
            newOppProd.ItemNumber = _ItemNumber;
            newOppProd.Cost = _Cost;
            newOppProd.Price = _Price;
            newOppProd.Quantity = _Quantity;
            newOppProd.Discount = _Discount;

            if (opportunity != null)
            {
                newOppProd.SetOpportunities(actfwk.Opportunities.GetOpportunityAsOpportunityList(opportunity));
                newOppProd.Update();
            }

            return newOppProd;
        }


        /// <summary>
        /// Goes through the retrying overload below with an empty item number.
        /// </summary>
        public OpportunityProduct add_OpportunityProduct(Opportunity _Opp, string _Name, decimal _Cost, decimal _Price, decimal _Quantity)
        {
            return this.add_OpportunityProduct(_Opp, _Name, "", _Cost, _Price, _Quantity);
        }

        /// <summary>
        /// Tries the save up to five times. After each of the first four failures a modal error box
        /// is shown, and the attempt repeats as soon as it is dismissed, with no delay. After the
        /// fifth failure a final box is shown and null is returned, so callers must handle a null
        /// product. Each attempt builds a new product line, and no exception reaches the caller.
        /// </summary>
        public OpportunityProduct add_OpportunityProduct(Opportunity _Opp, string _Name, string _ItemNumber, decimal _Cost, decimal _Price, decimal _Quantity)
        {
            int retryCount = 0;
            while (true)
            {
                try
                {
                    return this.add_OpportunityProduct(_Opp, _Name, _ItemNumber, _Cost, _Price, _Quantity, decimal.Zero);
                }
                catch (Exception e)
                {
                    retryCount++;
                    if (retryCount < 5)
                    {
                        System.Windows.Forms.MessageBox.Show(string.Format("Failed to save product to opportunity.  There may be a possible time-out issue with the server.  Retrying ...\r\n{0}", e.Message), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    else
                    {
                        System.Windows.Forms.MessageBox.Show(string.Format("Failed to save product to opportunity after 5 attempts.  There may be a time-out or internet connectivity issue with the server.\r\n{0}", e.Message), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        break;
                    }
                }
            }
            return null;
        }


        /// <summary>
        /// Single attempt with an empty item number; exceptions propagate, unlike the retrying
        /// overload above.
        /// </summary>
        public OpportunityProduct add_OpportunityProduct(Opportunity _Opp, string _Name, decimal _Cost, decimal _Price, decimal _Quantity, decimal _Discount)
        {
            return this.add_OpportunityProduct(_Opp, _Name, "", _Cost, _Price, _Quantity, _Discount);
        }

        /// <summary>
        /// The line is created without an opportunity, so new_OpportunityProduct does not save it.
        /// The link, discount and item number are set here, and one Update at the end saves
        /// everything together. The discount and item number passed to new_OpportunityProduct as
        /// zero and empty are overwritten before the save.
        /// </summary>
        public OpportunityProduct add_OpportunityProduct(Opportunity _Opp, string _Name, string _ItemNumber, decimal _Cost, decimal _Price, decimal _Quantity, decimal _Discount)
        {
            OpportunityProduct newOppProduct = new_OpportunityProduct(_Name, _Cost, _Price, _Quantity);
            newOppProduct.SetOpportunities(actfwk.Opportunities.GetOpportunityAsOpportunityList(_Opp));

            newOppProduct.Discount = _Discount;
            newOppProduct.ItemNumber = _ItemNumber;

            newOppProduct.Update();

            return newOppProduct;
        }

        /// <summary>
        /// Maps 1 to 8 onto User1 to User8. Any other number gives null, which the typed readers
        /// below turn into their defaults.
        /// </summary>
        private object getUserFieldValue(Opportunity _Opportunity, int _UserFieldNumber)
        {
            object userfieldValue = null;

            switch (_UserFieldNumber)
            {
                case 1:
                    userfieldValue = _Opportunity.User1;
                    break;
                case 2:
                    userfieldValue = _Opportunity.User2;
                    break;
                case 3:
                    userfieldValue = _Opportunity.User3;
                    break;
                case 4:
                    userfieldValue = _Opportunity.User4;
                    break;
                case 5:
                    userfieldValue = _Opportunity.User5;
                    break;
                case 6:
                    userfieldValue = _Opportunity.User6;
                    break;
                case 7:
                    userfieldValue = _Opportunity.User7;
                    break;
                case 8:
                    userfieldValue = _Opportunity.User8;
                    break;
                default:
                    break;
            }

            return userfieldValue;
        }


        /// <summary>
        /// Only a boxed decimal is returned. Any other type, for example an int 5, and any missing
        /// value or out-of-range field number give 0.
        /// </summary>
        public decimal getUserField_Decimal(Opportunity _Opportunity, int _UserFieldNumber)
        {
            object userFieldValue = this.getUserFieldValue(_Opportunity, _UserFieldNumber);
            if (userFieldValue != null)
            {
                if (userFieldValue.GetType() == typeof(decimal))
                {
                    return (decimal)userFieldValue;
                }
            }
            return Convert.ToDecimal(0);
        }

        /// <summary>
        /// A DateTime is returned as is, and a string is parsed with DateTime.TryParse under the
        /// current culture. Anything else, including field numbers outside 1 to 8, gives
        /// DateTime.MinValue.
        /// </summary>
        public DateTime getUserField_DateTime(Opportunity _Opportunity, int _UserFieldNumber)
        {
            object userFieldValue;
            DateTime returnValue;
            userFieldValue = this.getUserFieldValue(_Opportunity, _UserFieldNumber);
            if (userFieldValue != null)
            {
                if (userFieldValue.GetType() == typeof(DateTime))
                {
                    return (DateTime)userFieldValue;
                }
                if (userFieldValue.GetType() == typeof(string) && DateTime.TryParse(userFieldValue.ToString(), out returnValue))
                {
                    return returnValue;
                }
            }
            return DateTime.MinValue;
        }


        /// <summary>
        /// Numbers outside 1 to 8 are silently ignored. The value is assigned without conversion,
        /// and Update is not called on the opportunity here.
        /// </summary>
        public void setUserField(Opportunity _Opportunity, int _UserFieldNumber, object _FieldValue)
        {

            switch (_UserFieldNumber)
            {
                case 1:
                    _Opportunity.User1 = _FieldValue;
                    break;
                case 2:
                    _Opportunity.User2 = _FieldValue;
                    break;
                case 3:
                    _Opportunity.User3 = _FieldValue;
                    break;
                case 4:
                    _Opportunity.User4 = _FieldValue;
                    break;
                case 5:
                    _Opportunity.User5 = _FieldValue;
                    break;
                case 6:
                    _Opportunity.User6 = _FieldValue;
                    break;
                case 7:
                    _Opportunity.User7 = _FieldValue;
                    break;
                case 8:
                    _Opportunity.User8 = _FieldValue;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Sorts the opportunity's notes by CreateDate ascending and takes the first, which is the
        /// earliest-created note GetNotes returns. Its text is passed through
        /// Converters.ToPlainText. With no notes the result is an empty string.
        /// </summary>
        public string GetDetailsText(Opportunity opportunity)
        {
            NoteSortCriteria[] noteSortCriteria;
            NoteList noteList;

            noteSortCriteria = new NoteSortCriteria[]
            {
                new NoteSortCriteria(new NoteFieldDescriptor(NoteField.CreateDate), System.ComponentModel.ListSortDirection.Ascending)
            };
            noteList = actfwk.Notes.GetNotes(noteSortCriteria, opportunity, null, false);

            if (noteList != null && noteList.Count > 0)
            {
                return Converters.ToPlainText(noteList[0].NoteText);
            }


            return string.Empty;
        }

        /// <summary>
        /// Uses the same query and ordering as GetDetailsText, but returns the Note object itself,
        /// or null when there are none.
        /// </summary>
        public Note GetDetailsNote(Opportunity opportunity)
        {
            NoteSortCriteria[] noteSortCriteria;
            NoteList noteList;

            noteSortCriteria = new NoteSortCriteria[]
            {
                new NoteSortCriteria(new NoteFieldDescriptor(NoteField.CreateDate), System.ComponentModel.ListSortDirection.Ascending)
            };
            noteList = actfwk.Notes.GetNotes(noteSortCriteria, opportunity, null, false);

            if (noteList != null && noteList.Count > 0)
            {
                return (Note)noteList[0];
            }


            return null;
        }

        /// <summary>
        /// Without a date the note is stamped with the local DateTime.Now. The note is created as a
        /// Detail type linked to just this opportunity, with the current user's ID passed for both
        /// user arguments, and it is saved only by the Update call that follows.
        /// </summary>
        public void AddDetailsNote(Opportunity opportunity, string noteDetails, DateTime? noteDateTime = null)
        {
            if (noteDateTime == null) noteDateTime = DateTime.Now;

            Act.Framework.Opportunities.OpportunityList opps = actfwk.Opportunities.GetOpportunityAsOpportunityList(opportunity);
            Act.Framework.Notes.NoteType noteType = new NoteType(SystemNoteType.Detail);

            Act.Framework.Notes.Note note = this.actfwk.Notes.CreateNote(noteType, noteDetails, (DateTime)noteDateTime, false, null, null, null, opps, null, actfwk.CurrentUser.ID, actfwk.CurrentUser.ID);
            note.Update();
        }


        /// <summary>
        /// Builds a single "EditDate greater than" criterion. The date is passed as its ToString
        /// text, so it is formatted in the current culture. Returns null when no EditDate
        /// descriptor is found.
        /// </summary>
        public Act.Framework.Opportunities.OpportunityList getOpportunitiesEditedAfter(DateTime _EditDate)
        {
            MutableEntityFieldDescriptor field = this.getFieldDescriptor("EditDate");
            Act.Framework.Lookups.Criteria[] crit;

            if (field != null)
            {
                crit = new Act.Framework.Lookups.Criteria[]{
                    new Act.Framework.Lookups.Criteria(
                        LogicalOperator.None,
                        0,
                        0,
                        this.actfwk.Lookups.GetCriteriaColumn(field),
                        OperatorEnum.GreaterThan,
                        _EditDate.ToString())
                };

                return actfwk.Lookups.LookupOpportunitiesReplace(crit).GetOpportunities(null);
            }
            return null;
        }

        /// <summary>
        /// The field is resolved through getFieldDescriptor. The descriptor overload returns null
        /// when the field is not found.
        /// </summary>
        public Act.Framework.Opportunities.OpportunityList getOpportunitiesByField(string _SearchFieldName, object _SearchValue)
        {
            MutableEntityFieldDescriptor field = this.getFieldDescriptor(_SearchFieldName);

            return this.getOpportunitiesByField(field, _SearchValue);
        }

        /// <summary>
        /// Runs a single EqualsWord criterion against the field and returns the matches sorted by
        /// CreateDate, oldest first. A null field gives null instead of a query.
        /// </summary>
        public Act.Framework.Opportunities.OpportunityList getOpportunitiesByField(MutableEntityFieldDescriptor _SearchField, object _SearchValue)
        {
            if (_SearchField != null)
            {
                Act.Framework.Lookups.Criteria[] crit = new Act.Framework.Lookups.Criteria[]{
                    new Act.Framework.Lookups.Criteria(
                        LogicalOperator.None,
                        0,
                        0,
                        this.actfwk.Lookups.GetCriteriaColumn(_SearchField),
                        OperatorEnum.EqualsWord,
                        _SearchValue)
                };

                return actfwk.Lookups.LookupOpportunitiesReplace(crit).GetOpportunities(this.SortByCreateDate);
            }
            return null;
        }

        /// <summary>
        /// One ascending sort on the named field, resolved through getFieldDescriptor.
        /// </summary>
        public SortCriteria[] SortByField(string _FieldName)
        {
            return new SortCriteria[]{
                new SortCriteria(this.getFieldDescriptor(_FieldName), System.ComponentModel.ListSortDirection.Ascending)
            };
        }

        /// <summary>
        /// Builds a new one-element ascending CreateDate sort each time it is read.
        /// </summary>
        public SortCriteria[] SortByCreateDate
        {
            get
            {
                return new SortCriteria[]{
                    new SortCriteria(this.getFieldDescriptor("CreateDate"), System.ComponentModel.ListSortDirection.Ascending)
                };
            }
        }


        /// <summary>
        /// Returns the first linked contact in the order given by ac.Contacts.SortBy_ContactName,
        /// or null when the opportunity has no contacts.
        /// </summary>
        public Act.Framework.Contacts.Contact getContact(Opportunity _Opportunity)
        {
            Act.Framework.Contacts.ContactList contacts = _Opportunity.GetContacts(this.ac.Contacts.SortBy_ContactName);
            if (contacts != null)
            {
                if (contacts.Count > 0)
                {
                    return contacts[0];
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the first linked company in the order given by ac.Companies.SortBy_CompanyName,
        /// or null when there are none.
        /// </summary>
        public Act.Framework.Companies.Company getCompany(Opportunity _Opportunity)
        {
            Act.Framework.Companies.CompanyList companies = _Opportunity.GetCompanies(this.ac.Companies.SortBy_CompanyName);
            if (companies != null)
            {
                if (companies.Count > 0)
                {
                    return companies[0];
                }
            }

            return null;
        }

        /// <summary>
        /// Searches only the active processes. The stored name is trimmed but processName is not,
        /// and the comparison is case-sensitive: a stored " Sales " matches "Sales", but the
        /// argument " Sales" matches nothing. When no process matches it throws rather than
        /// returning null.
        /// </summary>
        public Act.Framework.Opportunities.Process GetProcess(string processName)
        {
            Act.Framework.Opportunities.Process[] processes;
            int counter = 0;
            processes = (Act.Framework.Opportunities.Process[])(actfwk.StageManager.ActiveProcesses);
            for (counter = 0; counter < processes.Length; counter++)
            {
                Act.Framework.Opportunities.Process process = processes[counter];
                if (process.Name.Trim() == processName)
                {
                    return process;
                }
            }
            throw new Exception(string.Format("Failed to find process matching the given criteria.  No Process: {0}", processName));
        }

        /// <summary>
        /// Expects "Process/Stage". Segments after the second are ignored, so "A/B/C" looks up
        /// process A, stage B. Text without a '/' gives null instead of an exception.
        /// </summary>
        public Stage GetStage(string processStageNames)
        {
            string[] items = processStageNames.Split(new char[] { '/' });
            if (items.Length > 1)
            {
                return GetStage(items[0], items[1]);
            }
            return null;
        }

        /// <summary>
        /// GetProcess throws on an unknown process, so the process handed on is never null.
        /// </summary>
        public Stage GetStage(string processName, string stageName)
        {
            Act.Framework.Opportunities.Process process = this.GetProcess(processName);
            return this.GetStage(process, stageName);
        }

        /// <summary>
        /// The stage name must match exactly, including case and spaces. A miss throws with both
        /// names in the message.
        /// </summary>
        public Stage GetStage(Act.Framework.Opportunities.Process process, string stageName)
        {
            Stage[] stages;
            int counter;

            if (process != null)
            {
                stages = process.Stages;

                for (counter = 0; counter < stages.Length; counter++)
                {
                    Stage stage = stages[counter];

                    if (stage.Name == stageName)
                        return stage;
                }
            }
            throw new Exception(string.Format("Failed to find the specified stage name.\r\nProcess: {0}\r\nStage: {1}", process.Name, stageName));
        }

        public Stage GetStage(string processName, int stageNumber)
        {
            Act.Framework.Opportunities.Process process = this.GetProcess(processName);
            return this.GetStage(process, stageNumber);
        }

        /// <summary>
        /// Matches on Stage.Number rather than on the stage's position in the Stages array, and
        /// throws when no stage has that number.
        /// </summary>
        public Stage GetStage(Act.Framework.Opportunities.Process process, int stageNumber)
        {
            Stage[] stages;
            int counter;
            if (process != null)
            {
                stages = process.Stages;
                for (counter = 0; counter < stages.Length; counter++)
                {
                    Stage stage = stages[counter];

                    if (stage.Number == stageNumber)
                        return stage;
                }
            }
            throw new Exception(string.Format("Failed to find the specified stage name.\r\nProcess: {0}\r\nStage Number: {1}", process.Name, stageNumber));
        }

        /// <summary>
        /// Maps 0 to 3 onto the status names. Any other number gives an empty string.
        /// </summary>
        public string StatusNumberToString(int statusNumber)
        {
            switch (statusNumber)
            {
                case 0:
                    return "Pending";
                case 1:
                    return "Lost";
                case 2:
                    return "Won";
                case 3:
                    return "Canceled";
                default:
                    break;
            }
            return "";
        }

        /// <summary>
        /// Only the exact lowercase words "won", "lost" and "canceled" are recognised, and
        /// everything else becomes Pending. The capitalised text from StatusNumberToString, such as
        /// "Won", must be lowercased before it is passed here.
        /// </summary>
        public OpportunityStatus GetOpportunityStatus(string statusString)
        {
            if (statusString == "won") return Act.Framework.Opportunities.OpportunityStatus.Won;
            if (statusString == "lost") return Act.Framework.Opportunities.OpportunityStatus.Lost;
            if (statusString == "canceled") return Act.Framework.Opportunities.OpportunityStatus.Canceled;
            return Act.Framework.Opportunities.OpportunityStatus.Pending;
        }
    }
}
