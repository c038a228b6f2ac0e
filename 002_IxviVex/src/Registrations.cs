/*
 * Registers a serial number or starts a trial by posting JSON to a licensing endpoint and mapping
 * the reply to Models.Registration. Both calls follow the same path: fill a Registration,
 * serialize it without null fields, post it through RestAPI.PostHttpResponse, read the response
 * body, and deserialize it only when the status is a success. Otherwise they return null, so
 * callers must check for null.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;


using IxviVex.Models;

using Encoding = System.Text.Encoding;

namespace IxviVex
{
    /// <summary>
    /// Request bodies use IxviVex.Registration, while responses are read into Models.Registration,
    /// so the two types can change independently.
    /// </summary>
    class Registrations:RestAPI
    {
        // IXVIVEX_LICENSING_URL points the calls at another licensing server (the stand-in's /licensing).
        private static string baseUrl => Environment.GetEnvironmentVariable("IXVIVEX_LICENSING_URL") ?? "https://licensing.example/api/registrations";

        public static async Task<Models.Registration> RegisterSerialNumber(string emailAddress, string serialNumber)
        {
            Models.Registration registration = null;

            string url = Registrations.baseUrl + "/add";

            Registration input = new Registration();

            input.emailAddress = emailAddress;
            input.serialNumber = serialNumber;

            // Null-valued properties are left out, but hadTrial and isActive default to false, so
            // the body is e.g.
            // {"emailAddress":"a@b","serialNumber":"X1","hadTrial":false,"isActive":false}.
            string inputJSON = JsonConvert.SerializeObject(input, Formatting.None, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

            var response = await RestAPI.PostHttpResponse(url, new Dictionary<string, string>(), inputJSON, "application/json", null, null);

            var jsonString = await response.Content.ReadAsStringAsync();


            // IsSuccessStatusCode holds for 200–299; a 409, for example, takes the else branch and
            // the method returns null.
            if (response.IsSuccessStatusCode)
            {
                registration = JsonConvert.DeserializeObject<Models.Registration>(jsonString);
            }
            else
            {
                registration = null;
            }

            return registration;
        }

        public static async Task<Models.Registration> StartTrial(string emailAddress)
        {
            Models.Registration registration = null;

            string url = Registrations.baseUrl + "/trial";

            // Only the email is set, yet the two false flags are still sent as in
            // RegisterSerialNumber.
            Registration input = new Registration()
            {
                emailAddress = emailAddress,
            };

            string inputJSON = JsonConvert.SerializeObject(input, Formatting.None,
                new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

            var response = await RestAPI.PostHttpResponse(url, new Dictionary<string, string>(), inputJSON, "application/json", null, null);

            var jsonString = await response.Content.ReadAsStringAsync();


            // A non-success status returns null here too, with no distinction between failure
            // causes.
            if (response.IsSuccessStatusCode)
            {
                registration = JsonConvert.DeserializeObject<Models.Registration>(jsonString);
            }
            else
            {
                registration = null;
            }

            return registration;
        }

        public static void ValidateRegistration(string encryptedToken)
        {
        }
    }
}
