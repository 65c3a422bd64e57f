using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace CorelAiLayout
{
    /// <summary>The CorelDRAW side's settings (server, email, token, upscaler, engine), kept in
    /// HKCU like the rest of the app. The token is stored encrypted for this Windows user.</summary>
    static class Settings
    {
        const string Key = @"Software\RushLayoutDesk\CorelAiLayout";
        static readonly byte[] TokenEntropy = Encoding.UTF8.GetBytes("RUSHDESK.CorelAiLayout.v1");

        public static string Get(string name, string def)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Key))
                    return (k == null ? null : k.GetValue(name) as string) ?? def;
            }
            catch { return def; }
        }

        public static void Set(string name, string value)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Key)) k.SetValue(name, value ?? "");
        }

        public static string LoadToken()
        {
            try
            {
                string enc = Get("token", "");
                if (enc.Length == 0) return "";
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(
                    Convert.FromBase64String(enc), TokenEntropy, DataProtectionScope.CurrentUser));
            }
            catch { return ""; }   // another Windows user / damaged value: sign in again
        }

        public static void SaveToken(string token)
        {
            Set("token", string.IsNullOrEmpty(token) ? "" : Convert.ToBase64String(ProtectedData.Protect(
                Encoding.UTF8.GetBytes(token), TokenEntropy, DataProtectionScope.CurrentUser)));
        }
    }
}
