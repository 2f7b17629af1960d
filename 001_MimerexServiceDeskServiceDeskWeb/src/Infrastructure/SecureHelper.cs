/*
 * Round-trips strings through ASP.NET MachineKey protection. Text is encoded as UTF-16, protected
 * with a fixed purpose string and Base64-encoded, and UnprotectString reverses those steps with
 * the same purpose. Null or empty input is returned unchanged.
 */
using System;
using System.Text;
using System.Web.Security;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure
{
    public static class SecureHelper
    {
        private const string ReasonString = "SecureHelper string";

        public static string ProtectString(string input)
        {
            if (string.IsNullOrEmpty(input)) return input;

            return Convert.ToBase64String(
              MachineKey.Protect(
                Encoding.Unicode.GetBytes(input),
                ReasonString
              )
            );
        }

        public static string UnprotectString(string protectedInput)
        {
            if (string.IsNullOrEmpty(protectedInput)) return protectedInput;

            byte[] data = MachineKey.Unprotect(
                Convert.FromBase64String(protectedInput),
                ReasonString
              );
            return Encoding.Unicode.GetString(data);
        }
    }
}
