using System;
using System.IO;
using Act.Framework;
using Xunit;

namespace IxviVex.Tests
{
    public class ActLibraryTests
    {
        /// <summary>
        /// Each call writes into a new folder named by a GUID, so tests never share a database
        /// file. Passing json replaces the default database of one user, one contact and one
        /// company.
        /// </summary>
        internal static string WriteDatabase(string json = null)
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "Test.json");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, json ?? @"{
  ""users"": [ { ""id"": ""11111111-1111-1111-1111-111111111111"", ""logon"": ""chris"", ""password"": ""secret"", ""displayName"": ""Chris Admin"", ""role"": ""Administrator"" } ],
  ""contacts"": [ { ""id"": ""22222222-2222-2222-2222-222222222222"", ""fields"": { ""Contact"": ""Ann Lee"", ""E-mail"": ""ann@example.com"", ""Customer Ref"": ""C-17"" } } ],
  ""companies"": [ { ""id"": ""33333333-3333-3333-3333-333333333333"", ""fields"": { ""Company"": ""Acme"", ""E-mail"": ""info@acme.example"" } } ]
}");
            return file;
        }

        [Fact]
        public void LogsOnToTheDatabaseFileAndOffAgain()
        {
            // The logon "Chris" matches the stored "chris", so logon names compare without regard
            // to case.
            ActLibrary library = new ActLibrary(WriteDatabase(), "", "Chris", "secret", false);
            Assert.True(library.isLoggedIn());
            Assert.Equal("Chris Admin", library.actfwk.CurrentUser.DisplayName);
            library.actfwk.LogOff();
            // After LogOff, isLoggedIn throws NotLoggedOnException instead of returning false.
            Assert.Throws<NotLoggedOnException>(() => library.isLoggedIn());
        }

        [Fact]
        public void WrongPasswordIsRefused()
        {
            Assert.ThrowsAny<Exception>(() => new ActLibrary(WriteDatabase(), "", "chris", "wrong", false));
        }

        [Fact]
        public void ContactFieldIsFoundByDisplayNameAndReadsItsValue()
        {
            ActLibrary library = new ActLibrary(WriteDatabase(), "", "chris", "secret", false);
            // A lookup by display name ignores case, so "customer ref" finds "Customer Ref".
            var fd = library.Contacts.GetContactFieldDescriptor("customer ref");
            Assert.Equal("Customer Ref", fd.DisplayName);
            Assert.Equal("C-17", fd.GetValue(library.actfwk.Contacts.GetContacts(null)[0]));
            Assert.False(library.Contacts.FieldExists("No Such Field"));
        }

        [Fact]
        public void CompanyFieldIsFoundByNameAndByColumnName()
        {
            ActLibrary library = new ActLibrary(WriteDatabase(), "", "chris", "secret", false);
            var byName = library.Companies.getFieldDescriptor("E-mail");
            Assert.Equal("info@acme.example", byName.GetValue(library.actfwk.Companies.GetCompanies(null)[0]));
            // The column name COMPANY.EMAIL resolves to the same field as the display name
            // "E-mail".
            Assert.Equal("E-mail", library.Companies.getFieldDescriptor("COMPANY.EMAIL").DisplayName);
        }
    }
}
