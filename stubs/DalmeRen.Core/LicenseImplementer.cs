// Stand-in for the vendor's licence client: no licence server can be had, so every key is refused.
using System;
using System.Net;
using DalmeRen.Core.Enums;

namespace DalmeRen.Core.Enums
{
    public enum ProductName
    {
        BundledDiscount = 1
    }

    public enum LicenseApiVersion
    {
        ApiVersion = 1,
        ApiVersion2 = 2
    }
}

namespace DalmeRen.Core
{
    /// <summary>
    /// The host version sent with a registration
    /// </summary>
    public static class NopVersion
    {
        public const string CurrentVersion = "4.20";
    }

    /// <summary>
    /// The path on the store that the licence server would call back
    /// </summary>
    public static class CallBackUrlforLicense
    {
        public const string CallBackURL = "Admin/AdminEmail/ManageBundledDiscounts";
    }

    /// <summary>
    /// What a registration sends to the licence server
    /// </summary>
    public class LicenseDetails
    {
        public string IpAddress { get; set; }
        public string NopVersion { get; set; }
        public string SystemName { get; set; }
        public ProductName ProductName { get; set; }
        public string ProductVersion { get; set; }
        public int Hours { get; set; }
        public LicenseApiVersion CurrentApiVersion { get; set; }
        public string LicenseKey { get; set; }
        public DateTime BuildDate { get; set; }
    }

    /// <summary>
    /// The licence server's answer to a registration
    /// </summary>
    public class LicenseRegistrationStatus
    {
        public bool ActiveStatus { get; set; }
        public string LicenseKey { get; set; }
        public string OtherLicenseSetting { get; set; }
        public string StatusMessage { get; set; }
        public string StatusDescription { get; set; }
    }

    /// <summary>
    /// Licence checks: with no licence server to ask, no key is ever active
    /// </summary>
    public class LicenseImplementer
    {
        public const string Refusal = "The licence could not be validated: no licence server is available.";

        public bool IsLicenseActive(string licenseKey, string otherLicenseSettings)
        {
            return false;
        }

        public LicenseRegistrationStatus RegisterLicenseKey(LicenseDetails licenseDetails)
        {
            return new LicenseRegistrationStatus { ActiveStatus = false, LicenseKey = licenseDetails?.LicenseKey, StatusMessage = Refusal };
        }

        public string GetLicenseInformation(string licenseKey, string otherLicenseSettings, ProductName productName)
        {
            return $"{productName}: {Refusal}";
        }

        /// <summary>
        /// A plain HTML form that posts the licence key to the given page
        /// </summary>
        public string GetRegistrationForm(ProductName productName, LicenseApiVersion apiVersion, string nopVersion, string pageUrl, string redirectUrl, string formMethod)
        {
            string Encode(object value) => WebUtility.HtmlEncode(value?.ToString() ?? string.Empty);
            return $"<form class=\"license-registration\" method=\"{Encode(formMethod)}\" action=\"{Encode(pageUrl)}\">"
                + $"<input type=\"hidden\" name=\"ProductName\" value=\"{Encode(productName)}\" />"
                + $"<input type=\"hidden\" name=\"ApiVersion\" value=\"{Encode(apiVersion)}\" />"
                + $"<input type=\"hidden\" name=\"NopVersion\" value=\"{Encode(nopVersion)}\" />"
                + $"<input type=\"hidden\" name=\"RedirectUrl\" value=\"{Encode(redirectUrl)}\" />"
                + "<label>License key <input type=\"text\" name=\"licenseKey\" /></label>"
                + "<button type=\"submit\">Register</button></form>";
        }
    }
}
