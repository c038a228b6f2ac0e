/*
 * Wraps a SQL Server database behind a connection string fixed in the constructor, and runs
 * plain-text commands so that each execute method opens a new connection, optionally logs the
 * statement, runs it and then closes the connection. Lookup methods build SELECT text with
 * quote-doubled values and pass it to RetrieveSingleValue, then turn the scalar into a Guid or a
 * brace-formatted string. Command builders produce text for stored procedure calls and a count
 * query, with dates converted to UTC and written to the millisecond. Static readers turn DataRow
 * cells into typed values and fall back to null or a default when a column is absent or a value
 * won't parse. A password for the SQL login is kept encrypted in a file per database.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Data;
using System.Data.SqlClient;

namespace IxviVex
{
	class ActSQL
	{
		private bool _useTrustedConnection = true;
		public bool useTrustedConnection
		{
			get { return _useTrustedConnection; }
			set { _useTrustedConnection = value; }
		}
		/// <summary>
		/// Set by the constructor to the same fixed login that the non-trusted connection string
		/// embeds.
		/// </summary>
		public string ActReaderUsername = null;

		private string _ActReaderPassword = null;
		/// <summary>
		/// Holds the decrypted text from the last successful LoadActReaderPassword call.
		/// </summary>
		private string ActReaderPassword
		{
			get { return _ActReaderPassword; }
			set { _ActReaderPassword = value; }
		}

		private SqlConnection _connection;
		//Retrieve the connection object
		public SqlConnection connection
		{
			get { return _connection; }
			set { _connection = value; }
		}

		/// <summary>
		/// Assigned only in the constructor, so the server, database and credentials cannot change
		/// for the life of the instance.
		/// </summary>
		private readonly string _ConnectionString;
		private string ConnectionString
		{
			get { return _ConnectionString; }
		}

		public string DSN = null;

		//Logging
		private bool _EnableLogging = false;
		public bool enableLogging
		{
			get { return _EnableLogging; }
			set { _EnableLogging = value; }
		}

		public static string getAttachmentsFolder { get { return @"C:\Content\SageCRM\Attachments"; } }
		/// <summary>
		/// UNC form of the same attachments location, for access from other machines.
		/// </summary>
		public static string getAttachmentsFolderUNC { get { return @"\\203.0.113.10\users\Public\CRM Content\SageCRM\Attachments"; } }

		public string passwordFileName(string databaseName, string installPath)
		{
			// installPath is joined with no separator added, so it must end in a backslash:
			// "D:\App\" with database "crm" gives "D:\App\custom\acstoday\pw_crm.txt".
			return string.Format(installPath + @"custom\acstoday\pw_" + databaseName + ".txt");
		}

		/// <summary>
		/// Save and Load share this key, so changing it makes any password file written earlier
		/// fail to decrypt.
		/// </summary>
		private string encKey = "ENCRYPTION_KEY_PLACEHOLDER";

		public void SaveActReaderPassword(string password, string databaseName, string installPath)
		{
			string passwordFile;

			// A null or empty password is written without encryption, which leaves an empty file
			// that LoadActReaderPassword returns as is.
			if (!string.IsNullOrEmpty(password))
				password = Encryption.Encrypt(password, encKey);
			passwordFile = passwordFileName(databaseName, installPath);
			// Any exception from writing is caught and discarded, so the method returns normally
			// whether or not the file was saved.
			try
			{
				// false overwrites the file rather than appending to it.
				System.IO.StreamWriter sw = new System.IO.StreamWriter(passwordFile, false);
				sw.Write(password);
				sw.Close();
			}
			catch (Exception) {
			}

		}
		
		public string LoadActReaderPassword(string databaseName, string installPath)
		{
			string passwordFile = passwordFileName(databaseName, installPath);
			string value = null;
			// A missing file or a failed decryption surfaces as an exception to the caller.
			try
			{
				string password = System.IO.File.ReadAllText(passwordFile);
				// The single-pass loop lets an empty file break out before Decrypt is called, so
				// empty text is stored and returned unchanged.
				do
				{
					if (string.IsNullOrEmpty(password))
						break;
					password = Encryption.Decrypt(password, encKey);
				} while (false);
				ActReaderPassword = password;
				value = password;

			}
			catch (Exception ex)
			{
				throw ex;
			}

			return value;
		}

		/// <summary>
		/// With trustedConnection the Windows identity is used; otherwise the fixed login and the
		/// given password are appended. Host "db01" and database "Crm" with trusted give
		/// "Trusted_Connection=yes;Server=db01;Database=Crm;".
		/// </summary>
		public ActSQL(string sqlHost, string sqlDatabaseName, bool trustedConnection = true, string actReaderPassword = null)
		{
			ActReaderUsername = "ActReader";
			if (trustedConnection)
			{
				_ConnectionString = "Trusted_Connection=yes;" +
					"Server=" + sqlHost + ";" +
					"Database=" + sqlDatabaseName + ";";
			}
			else
			{
				_ConnectionString = "Trusted_Connection=no;" +
					"Server=" + sqlHost + ";" +
					"Database=" + sqlDatabaseName + ";" +
					"user id=ActReader;password=" + actReaderPassword + ";";
			}
		}

		/// <summary>
		/// Each call builds and opens a new SqlConnection and replaces the reference; the execute
		/// methods pair it with Disconnect.
		/// </summary>
		public void Connect()
		{
			_connection = new SqlConnection(ConnectionString);
			_connection.Open();
		}

		/// <summary>
		/// Closes only a connection that exists and is open, so a call before Connect or a second
		/// call does nothing.
		/// </summary>
		public void Disconnect()
		{
			//Be sure that the connection is open and that it exists.
			if (_connection != null)
			{
				if (_connection.State == System.Data.ConnectionState.Open)
				{
					_connection.Close();
				}
			}
		}

		/// <summary>
		/// Returns the row count from ExecuteNonQuery. The 180-second timeout applies here and in
		/// RetrieveData; ExecuteScalar and RetrieveSingleValue keep the SqlCommand default of 30
		/// seconds.
		/// </summary>
		public int ExecuteCommand(string updateStatement, string sqlConnectionStr = null)
		{
			Connect();

			if (enableLogging) { Logging.WriteLine(updateStatement, null, true, false, true, null); }

			SqlCommand cmd = new SqlCommand(updateStatement, connection);
			cmd.CommandTimeout = 180;
			int rowsAffected = cmd.ExecuteNonQuery();
			Disconnect();
			return rowsAffected;
		}

		/// <summary>
		/// ExecuteScalar gives the first column of the first row, null when no row comes back and
		/// DBNull.Value when that cell is NULL.
		/// </summary>
		public object ExecuteScalar(string updateStatement, string sqlConnectionStr = null)
		{
			Connect();

			if (enableLogging) { Logging.WriteLine(updateStatement, null, true, false, true, null); }

			object value = new SqlCommand(updateStatement, connection).ExecuteScalar();
			Disconnect();
			return value;
		}

		public DataTable RetrieveData(string selectStatement, string sqlConnectionStr = null)
		{
			Connect();

			if (enableLogging) { Logging.WriteLine(selectStatement, null, true, false, true, null); }

			SqlCommand command = new SqlCommand(selectStatement, connection);
			command.CommandTimeout = 180;
			// The adapter fills a table named "ApplicationSet", and the method returns that table
			// by the same name.
			SqlDataAdapter dataAdapter = new SqlDataAdapter(command);
			DataSet dataSet = new DataSet();
			//Fill the DataSet.
			int recordCount = dataAdapter.Fill(dataSet, "ApplicationSet");
			if (enableLogging)
			{
				Logging.WriteLine(string.Format("Returned {0} record(s).", recordCount), null, true, false, false, null);
			}
			Disconnect();
			return dataSet.Tables["ApplicationSet"];
		}

		public object RetrieveSingleValue(string selectStatement, string sqlConnectionStr = null)
		{
			Connect();

			if (enableLogging) { Logging.WriteLine(selectStatement, null, true, false, true, null); }

			object value = new SqlCommand(selectStatement, connection).ExecuteScalar();
			Disconnect();
			return value;
		}

		#region Parsers
		/// <summary>
		/// Converts a dynamic/DataRow value (or arbitrary object) into a DateTime.
		/// </summary>
		/// <returns>
		/// Returns a DateTime.
		/// <para>If value is not convertible, returns DateTime.MinValue</para>
		/// </returns>
		public DateTime getDateTime(DataRow r, string column, string format)
		{
			object value;
			// A NULL cell comes back as DBNull, not null. Its text is empty, so parsing fails and
			// MinValue is returned.
			value = r[column];
			if (value != null)
			{
				if (value.GetType() == typeof(DateTime))
				{
					return (DateTime)value;

				}
				else
				{
					DateTime parsedDateTime;
					// The text must match format exactly. AssumeUniversal reads a value with no
					// zone as UTC, and the result comes back converted to local time.
					if (DateTime.TryParseExact(value.ToString(), format, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out parsedDateTime))
					{
						return parsedDateTime;
					}
				}
			}
			return DateTime.MinValue;
		}

		public Guid getGuid(DataRow r, string column)
		{
			object value;

			value = r[column];
			if (value != null && value != DBNull.Value)
			{
				if (value.GetType() == typeof(Guid))
				{

					return (Guid)value;

				}
				else
				{
					// Text that is not a valid GUID makes the Guid constructor throw, and nothing
					// here catches it.
					return new System.Guid(value.ToString());
				}

			}

			return Guid.Empty;
		}
		/// <summary>
		/// Converts a dynamic/DataRow value (or arbitrary object) into an integer.
		/// </summary>
		/// <returns>
		/// Returns an integer.
		/// <para>If the value is not convertible, returns 0</para>
		/// </returns>
		public int getInt(DataRow r, string column)
		{
			object value;
			int parsedInteger;

			value = r[column];
			if (value != null)
			{
				if (value.GetType() == typeof(int))
				{
					return (int)value;
				}
				else
				{
					// Values of other types go through their text: a long 5 gives 5, but a decimal
					// 5.0 gives "5.0", which fails, so the result is 0.
					if (int.TryParse(value.ToString(), out parsedInteger))
					{
						return parsedInteger;
					}
				}
			}
			return 0;
		}
		/// <summary>
		/// Converts a dyanmic or datarow value (or any arbitrary object) into a string.
		/// </summary>
		/// <returns>
		/// Returns a string.
		/// <para>Can be string.empty.</para>
		/// </returns>
		public string getString(DataRow r, string column)
		{
			object value = r[column];
			if (value != null)
			{
				// DBNull's text is empty, so a NULL cell yields an empty string.
				return value.ToString();
			}
			return string.Empty;
		}
		#endregion

		public string getSelectCommand_ContactHistory(DateTime _Start, DateTime _End, string _UserLogin)
		{
			// Arguments go in the order login, start, end. The login has its quotes doubled, so
			// a'b becomes 'a''b'.
			return string.Format(@"exec [GetTodayActivity] '{0}', '{1}','{2}'", escapeValue(_UserLogin), _Start.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss.fff"), _End.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss.fff"));
		}

		public string getSelectCommand_ContactHistory_ByCreateDate(DateTime _Start, DateTime _End, string _UserLogin, string _ActivityFilter)
		{
			// Same as the call above, plus the filter text quote-doubled as a fourth argument.
			return $@"exec [GetTodayActivityByCreatedate] '{escapeValue(_UserLogin)}', '{_Start.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss.fff")}','{_End.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss.fff")}','{escapeValue(_ActivityFilter)}'";
		}
		public string getSelectCommand_ContactHistory(DateTime _Start, DateTime _End, string _UserLogin, string _ActivityFilter)
		{
			// Calls the procedure by its fully qualified name, so it runs in that database
			// whatever the connection's default is.
			return string.Format(@"EXEC [ixvivex_scheduler].[dbo].[GetTodayActivityByLastUpdate] '{0}', '{1}','{2}','{3}'",
				escapeValue(_UserLogin), _Start.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss.fff"), _End.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss.fff"),
				escapeValue(_ActivityFilter));
		}
		public string getSelectCommand_ContactHistory_RecordCounts(DateTime _Start, DateTime _End, string _UserLogin, string _ActivityFilter)
		{
			// _ActivityFilter goes inside IN (...) unchanged, so it must already be a quoted list
			// such as the output of formatActivityFilter. Rows whose A_TYPE is 35 or 39 are
			// counted under one label and other rows under another, and a second branch counts
			// rows that have NOT_ACTIVITY_ID.
			return string.Format(@"SELECT CASE WHEN A.A_TYPE IN ( 35, 39) THEN 'ACT NOTES' ELSE 'ACT ACTS' END AS RECORD_TYPE, 
			 A_ENTRYDAY AS ENTRY_DATE,
			   COUNT(A.A_ACTNID) AS TOTAL FROM dbo.UF_MY_TIMEZONE_ACTIVITIES A
			 WHERE ISNULL(A.ACTIVITY_STATE, 1) = 1 AND A.A_USER = '{0}' 
			 AND RECORD_MODIFIED_DATE_UTC >= '{1}' 
			 AND RECORD_MODIFIED_DATE_UTC <= '{2}' 
			 AND A_ENTRYDAY IN ({3}) 
			 GROUP BY CASE WHEN A.A_TYPE IN ( 35, 39) THEN 'ACT NOTES' ELSE 'ACT ACTS' END,
			 A_ENTRYDAY
			UNION ALL
			SELECT 'NOT' AS RECORD_TYPE, 
			 A_ENTRYDAY AS ENTRY_DATE, COUNT(*) AS TOTAL 
			 FROM UF_MY_TIMEZONE_ACTIVITIES WHERE ISNULL(ACTIVITY_STATE, 1) = 1 AND A_USER  = '{0}' AND NOT_ACTIVITY_ID IS NOT NULL
			 AND RECORD_MODIFIED_DATE_UTC >= '{1}' 
			 AND RECORD_MODIFIED_DATE_UTC <= '{2}' 
			 AND A_ENTRYDAY IN ({3}) 
			 Group BY A_ENTRYDAY
			 ORDER BY A_ENTRYDAY ASC ", escapeValue(_UserLogin), _Start.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss.fff"), _End.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss.fff"), _ActivityFilter);
		}

		#region Lookup Functions

		public string getColumnName(string tableName, string displayName)
		{
			// Only the column side is upper-cased for the table name, so the caller must pass
			// tableName in upper case. The display name is upper-cased on both sides. A missing
			// row or a non-string value gives null.
			string query = @"SELECT TOP 1 COLUMNNAME FROM DBO.SYSCOLUMNS  WHERE UPPER(TABLENAME) = '" + escapeValue(tableName) + @"'  AND UPPER(DISPLAYNAME) = UPPER('" + escapeValue(displayName) + @"')";

			return RetrieveSingleValue(query) as string;
		}

		public string getAddressTypeID(string addressName)
		{
			string command;
			Guid? result;

			// The column is lower-cased but the argument is not, so a mixed-case argument may not
			// match. LIKE with % on both sides matches substrings, and only the first matching row
			// is used.
			command = @"SELECT ADDRESS_TYPE_CODE FROM dbo.ADDRESS_TYPES_LOOKUP WHERE LOWER(ADDRESS_TYPE_TEXT) LIKE '%" + escapeValue(addressName) + @"%'";

			// The "as Guid?" cast yields a value only when the column holds a uniqueidentifier.
			// "B" formats it in braces, as {xxxxxxxx-xxxx-...}.
			result = RetrieveSingleValue(command) as Guid?;

			if (result.HasValue)
			{
				return result.Value.ToString("B");
			}

			return null;
		}


		public string getPhoneTypeID(string phoneName)
		{
			string command;
			Guid? result;

			// Matches the same way as getAddressTypeID: a substring test against a lower-cased
			// column.
			command = @"SELECT PHONE_TYPE_CODE FROM dbo.PHONE_TYPES_LOOKUP WHERE LOWER(PHONE_TYPE_TEXT) LIKE '%" + escapeValue(phoneName) + @"%'";

			result = RetrieveSingleValue(command) as Guid?;

			if (result.HasValue)
			{
				return result.Value.ToString("B");
			}

			return null;
		}

		public string getEmailTypeID(string emailName)
		{
			string command;
			Guid? result;

			// Matches the same way as getAddressTypeID: a substring test against a lower-cased
			// column.
			command = @"SELECT EMAIL_TYPE_CODE FROM dbo.EMAIL_TYPES_LOOKUP WHERE LOWER(EMAIL_TYPE_TEXT) LIKE '%" + escapeValue(emailName) + @"%'";

			result = RetrieveSingleValue(command) as Guid?;

			if (result.HasValue)
			{
				return result.Value.ToString("B");
			}

			return null;
		}

		public System.Guid getAccessorID(string accessorName)
		{
			string command;
			Guid? result;

			// Both sides are lower-cased, so the login match ignores case. If several rows match,
			// the scalar takes the first.
			command = @"SELECT ACCESSORID FROM UF_VIEW_ACCESSORS WHERE LOWER([LOGIN]) = LOWER('" + escapeValue(accessorName) + @"')";

			result = RetrieveSingleValue(command) as Guid?;

			if (result.HasValue)
			{
				return result.Value;
			}

			return Guid.Empty;
		}

		public System.Guid getUserID(string userLogin)
		{
			string command;
			Guid? result;

			command = $@"SELECT TOP 1 ACCESSORID FROM UF_VIEW_ACCESSORS WHERE LOWER([LOGIN]) = LOWER('{escapeValue(userLogin)}')";

			result = RetrieveSingleValue(command) as Guid?;

			if (result.HasValue)
			{
				return result.Value;
			}

			return Guid.Empty;
		}

		public System.Guid getPhoneMaskId(string countryName, string maskText = "%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%")
		{
			string command;
			Guid? result;

			// The mask is compared with =, not LIKE, so the default string of % characters must
			// match literally. getCountryID runs first as a separate query.
			command = string.Format(@"SELECT PHONE_MASK_ID FROM dbo.PHONE_MASKS WHERE PHONE_MASK = '{0}' AND COUNTRY_ID = '{1}'",
				escapeValue(maskText), getCountryID(countryName));

			result = RetrieveSingleValue(command) as Guid?;

			if (result.HasValue)
			{
				return result.Value;
			}

			return Guid.Empty;
		}

		public System.Guid getCountryID(string countryName)
		{
			string command;
			Guid? result;

			// A substring match, so a short name can hit any country that contains it. The first
			// row returned wins.
			command = @"SELECT COUNTRY_ID FROM dbo.COUNTRIES WHERE LOWER(COUNTRY_NAME) LIKE '%" + escapeValue(countryName) + @"%'";

			result = RetrieveSingleValue(command) as Guid?;

			if (result.HasValue)
			{
				return result.Value;
			}

			return Guid.Empty;
		}
		#endregion

		public string formatActivityFilter(string[] _FilterTypes)
		{
			StringBuilder sb;
			sb = new StringBuilder();
			// {"Call","Meeting"} gives "'Call','Meeting'". An empty array gives an empty string,
			// and a null array throws.
			foreach (string item in _FilterTypes)
			{
				sb.Append(string.Format("'{0}',", escapeValue(item)));
			}

			return sb.ToString().TrimEnd(',');
		}

		#region Data Readers

		public static DateTime? ReadData_Date(DataRow row, string columnName)
		{
			// A two-argument call binds to this overload rather than the optional-parameter one,
			// and both return null when nothing parses.
			return ReadData_Date(row, columnName, null);
		}

		public static DateTime? ReadData_Date(DataRow row, string columnName, DateTime? defaultvalue = null)
		{
			if (row.Table.Columns.Contains(columnName))
			{
				var o = row[columnName];

				// DBNull falls through to TryParse with empty text, which fails, so the default is
				// returned. A double is read as an OLE Automation date, so 1.0 is one day after
				// that epoch.
				if (o.GetType() == typeof(System.DateTime))
					return (System.DateTime)o;
				else if (o is double)
					return DateTime.FromOADate((double)o);
				else
				{

					DateTime parsedDateTime;
					// TryParse uses the current culture, so the same text can parse differently on
					// other machines.
					if (DateTime.TryParse(o.ToString(), out parsedDateTime))
						return parsedDateTime;

				}

			}

			return defaultvalue;
		}


		public static DateTime? ReadData_Date_MyTimezone(DataRow row, string columnName)
		{
			var date = ReadData_Date(row, columnName);
			if (date.HasValue)
				return System.TimeZone.CurrentTimeZone.ToLocalTime(date.Value);
			else
			{
				return null;
			}
		}

		public static DateTime? ReadData_Date(DataRow row, int columnIndex)
		{
			if (columnIndex <= row.Table.Columns.Count)
			{
				var o = row[columnIndex];

				if (o.GetType() == typeof(System.DateTime))
					return (System.DateTime)o;
				else if (o is double)
					return DateTime.FromOADate((double)o);
				else
				{

					DateTime parsedDateTime;
					if (DateTime.TryParse(o.ToString(), out parsedDateTime))
						return parsedDateTime;

				}

			}

			return null;
		}
		public static int? ReadData_Int(DataRow row, int columnIndex)
		{
			if (columnIndex < row.Table.Columns.Count)
			{
				var o = row[columnIndex];

				// The index check uses < here, while the other index-based readers use <=.
				if (o.GetType() == typeof(int))
					return (int)o;
				int parsedInteger;
				if (int.TryParse(o.ToString(), out parsedInteger))
					return parsedInteger;
			}

			return null;
		}

		public static int ReadData_Int(DataRow row, string columnName, int defaultValue)
		{
			var value = ReadData_Int(row, columnName);
			return value.HasValue ? value.Value : defaultValue;
		}

		public static int? ReadData_Int(DataRow row, string columnName)
		{
			if (row.Table.Columns.Contains(columnName))
			{
				var o = row[columnName];

				if (o.GetType() == typeof(int))
					return (int)o;
				else if (o.GetType() == typeof(bool))
				{
					// Bit columns arrive as bool and map to 1 or 0. Other types are parsed from
					// text, so a long 7 gives 7.
					return ((bool)o) ? 1 : 0;
				}
				else
				{
					int parsedInteger;
					if (int.TryParse(o.ToString(), out parsedInteger))
						return parsedInteger;
				}
			}

			return null;
		}

		public static uint? ReadData_UInt(DataRow row, string columnName)
		{
			if (row.Table.Columns.Contains(columnName))
			{
				var o = row[columnName];

				if (o.GetType() == typeof(uint))
					return (uint)o;
				else
				{

					uint parsedInteger;
					// Negative or fractional text fails uint parsing and gives null.
					if (uint.TryParse(o.ToString(), out parsedInteger))
						return parsedInteger;
				}

			}

			return null;
		}


		public static decimal ReadData_Decimal(DataRow row, string columnName)
		{
			return ReadData_Decimal(row, columnName, 0M);
		}

		public static decimal currencytodecimal(string currencyvalue)
		{
			try
			{
				// The pound sign is removed first, then NumberStyles.Currency lets grouping and
				// the culture's own symbol through. For example, "£1,234.50" gives 1234.50 under a
				// culture that uses dot decimals. Null or unparseable input is caught and gives 0.
				currencyvalue = currencyvalue.Replace("£", "");
				return Decimal.Parse(currencyvalue, NumberStyles.Currency, NumberFormatInfo.CurrentInfo);
			}
			catch
			{
				return 0m;
			}
		}

		public static decimal ReadData_Decimal(DataRow row, string columnName, decimal defaultvalue)
		{
			if (row.Table.Columns.Contains(columnName))
			{
				var o = row[columnName];

				if (o.GetType() == typeof(decimal))
					return (decimal)o;
				else
				{
					string s = o.ToString();
					// Text that begins with a pound sign takes the currency route. Other text is
					// parsed with the default number style after any pound sign is removed.
					if (s.StartsWith("£"))
						return currencytodecimal(s.Trim());

					decimal parsedDecimal;
					if (decimal.TryParse(s.Replace("£", ""), out parsedDecimal))
						return parsedDecimal;
				}

			}

			return defaultvalue;
		}

		public static Guid? ReadData_Guid(DataRow row, string columnName)
		{
			try
			{
				if (row.Table.Columns.Contains(columnName))
				{
					object o = row[columnName];

					// A malformed GUID string throws inside the try, which is caught, so the
					// result is null rather than an error.
					if (o != null && o != DBNull.Value)
					{
						if (o is System.Guid)
							return (System.Guid)o;
						else
						{
							return new Guid(o.ToString().Trim());
						}
					}
				}
			}
			catch{}

			return null;
		}

		

		public static Guid? ReadData_Guid(DataRow row, int columnIndex)
		{
			try
			{
				if (row.Table.Columns.Count >= columnIndex)
				{
					object o = row[columnIndex];

					if (o != null && o != DBNull.Value)
					{
						if (o is System.Guid)
							return (System.Guid)o;
						else
							return new Guid(o.ToString().Trim());
					}
				}
			}
			catch { }

			return null;
		}

		public static string getInsertValue(DataRow row, string columnName, int? fieldLength = null)
		{
			try
			{
				if (row.Table.Columns.Contains(columnName))
				{
					object o = row[columnName];

					if (o != null)
					{
						string s = o.ToString().Trim();

						// Truncation happens before quotes are doubled, so "it's" with fieldLength
						// 3 becomes "it'" and then 'it'''. The stored value stays within the
						// limit, though the literal text is longer.
						if (fieldLength.HasValue && s.Length > fieldLength)
						{
							s = s.Substring(0, fieldLength.Value);
						}


						// A NULL cell arrives as DBNull, whose text is empty, so it yields ''
						// here. NULL is returned only for a missing column or a caught exception.
						return "'" + s.Replace("'", "''") + "'";
					}

				}
			}
			catch { }

			return "NULL";
		}

		public static string escapeValue(string value)
		{
			// Null, empty or whitespace values are returned unchanged, so a caller wrapping them
			// in quotes gets '' or a literal null text.
			if (!string.IsNullOrWhiteSpace(value))
				return value.Replace("'", "''");

			return value;
		}

		public static string quoteValue(string value)
		{
			// Adds quotes without doubling inner quotes. Text that already starts with a quote is
			// taken as quoted: abc becomes 'abc', while 'abc' stays as it is.
			if (!string.IsNullOrWhiteSpace(value) && !value.StartsWith("'"))
				return "'" + value + "'";
			return value;
		}

		public static string ReadData_String(DataRow row, string columnName)
		{
			try
			{
				if (row.Table.Columns.Contains(columnName))
				{

					var o = row[columnName];


					// DBNull is not null, so a NULL cell goes through ToString and gives an empty
					// string.
					if (o != null)
						return o.ToString().Trim();
					else
						return string.Empty;

				}
			}
			catch
			{
			}

			return string.Empty;
		}

		public static string ReadData_String(DataRow row, int columnIndex)
		{
			if (columnIndex <= row.Table.Columns.Count)
			{
				return row[columnIndex].ToString().Trim();
			}

			return string.Empty;
		}

		public static decimal ReadData_Currency(DataRow row, string columnName)
		{
			if (row.Table.Columns.Contains(columnName))
			{
				// The value is trimmed and handed to currencytodecimal, so any text that will not
				// parse gives 0.
				return currencytodecimal(row[columnName].ToString().Trim());
			}

			return 0M;
		}


		public static bool ReadData_Bool(DataRow row, int columnIndex)
		{
			var YES_NO_MAP = new List<string>() { "y", "yes", "1", "true", "-1", "enabled" };


			if (columnIndex <= row.Table.Columns.Count)
			{
				string s = ReadData_String(row, columnIndex);


				bool value;
				// bool.TryParse accepts "true" or "false" in any case. Otherwise the list match is
				// case-sensitive, so "yes" and "-1" are true but "Yes" is false.
				if (bool.TryParse(s.ToString(), out value))
					return value;
				return YES_NO_MAP.Contains(s);
			}

			return false;

		}

		public static bool ReadData_Bool(DataRow row, string columnName)
		{
			var YES_NO_MAP = new List<string>() { "y", "yes", "1", "true", "-1", "enabled" };
			if (row.Table.Columns.Contains(columnName))
			{
				string s = ReadData_String(row, columnName);

				bool value;
				// Uses the same rules as the index overload: an exact true or false first, then a
				// case-sensitive lookup in the list.
				if (bool.TryParse(s.ToString(), out value))
					return value;
				return YES_NO_MAP.Contains(s);
			}

			return false;

		}

		#endregion
	}
}
