/*
 * Holds a license string and decrypts it each time a different value is set. The value is
 * Base64-decoded, decrypted with AES and read as a JSON LicenseKey, whose name, issue date and
 * features are then exposed. The license counts as valid only when a key deserializes with both
 * Name and IssueDate present.
 */
using System;
using System.Security.Cryptography;
using System.IO;

namespace QuaneVo.Api.Common
{
  public class License
  {
    internal string licenseString;

    public string LicenseString
    {
      // Trim throws when the stored value is null. That happens when reading a License built with
      // null, or when null is set after a non-null value.
      get { return licenseString.Trim(); }
      set
      {
        // An equal string skips decryption, so the parsed fields stay as they were.
        if (licenseString == value)
          return;

        licenseString = value;
        DecryptLicenseString();
      }
    }

    internal bool validLicense;
    public bool ValidLicense { get { return validLicense; } }

    internal string registrationName;
    public string RegistrationName { get { return registrationName; } }

    internal string registrationDate;
    public string RegistrationDate { get { return registrationDate; } }

    internal string[] registeredFeatures = new string[] { };
    public string[] RegisteredFeatures { get { return registeredFeatures; } }

    public License(string licenseString)
    {
      this.LicenseString = licenseString;
    }

    internal void DecryptLicenseString()
    {
      if (string.IsNullOrEmpty(LicenseString))
        return;

      using (Aes ae = Aes.Create())
      {
        ae.Key = new byte[16];
        ae.IV = new byte[16];

        ICryptoTransform decryptor = ae.CreateDecryptor(ae.Key, ae.IV);

        // Invalid Base64 throws here, and the outer catch leaves the previous fields unchanged.
        // Failures while decrypting or deserializing are caught inside instead, and they clear the
        // fields.
        try
        {
          using (MemoryStream msd = new MemoryStream(Convert.FromBase64String(LicenseString)))
          using (CryptoStream csd = new CryptoStream(msd, decryptor, CryptoStreamMode.Read))
          using (StreamReader sr = new StreamReader(csd))
          {
            LicenseKey licenseKey = null;
            try
            {
              licenseKey = (LicenseKey)Json.Deserialize(sr.ReadToEnd(), typeof(LicenseKey), false);
            }
            catch { }

            if (licenseKey == null || string.IsNullOrEmpty(licenseKey.Name) || string.IsNullOrEmpty(licenseKey.IssueDate))
            {
              validLicense = false;
              registrationName = null;
              registrationDate = null;
              registeredFeatures = new string[] { };
            }
            else
            {
              validLicense = true;
              registrationName = licenseKey.Name;
              registrationDate = licenseKey.IssueDate;
              registeredFeatures = licenseKey.Features;
            }
          }
        }
        catch { }
      }
    }
  }

  internal class LicenseKey
  {
    public string Name;
    public string IssueDate;
    public string[] Features = new string[] { };
  }
}
