// Stand-in for the maker's licence client MIVELIA.License.Client.ManagedWrapper (a managed wrapper
// over a native client DLL that talks to the licence server). Neither the client nor its server is
// available, so this stand-in always refuses: every verification, activation, login and
// registration answers that the licence server cannot be reached (an offline file is read, as the
// client reads it, but there is no server to confirm it). Only the members the plug-in calls are
// here; NativeAppInfor / NativeOfflineUser live in the plug-in (CadHost.cs).
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace MIVELIA.License.Client.ManagedWrapper
{
    public sealed class VerificationResult
    {
        public bool IsValid;
        public string CustomerName;
        public string LicenseKey;
        public string LicenseType;
        public string LicenseMode;
        public DateTime? ExpiresAtUtc;
        public string Message;
    }

    public sealed class RegistrationResult
    {
        public bool Success;
        public string RequestId;
        public DateTime? ExpiresAtUtc;
        public string QrPaymentUrl;
        public string Message;
    }

    public static class MiveliaLicenseProxy
    {
        private const string Unreachable = "Không thể kết nối máy chủ bản quyền";

        private static string _appCode;

        public static void Initialize(string appCode, string kpath) { _appCode = appCode; }

        public static void AccountLogout(string appCode) { if (_appCode == appCode) _appCode = null; }

        public static VerificationResult VerifyUnified(string appCode) => Refused();

        public static VerificationResult ActivateOfflineFile(string path)
        {
            try { File.ReadAllBytes(path); } catch (Exception) { }
            return Refused();
        }

        public static VerificationResult ActivateOfflineKey(string key) => Refused();

        public static VerificationResult Login(string key) => Refused();

        public static RegistrationResult Register(string name, string phone, string email, string source,
            string product, string package, string referral)
            => new RegistrationResult { Success = false, Message = Unreachable };

        /// <summary>A hash of this machine's name, processor count, OS and network addresses.</summary>
        public static string GetHardwareId()
        {
            string macs = "";
            try
            {
                macs = string.Join(",", NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .Select(n => n.GetPhysicalAddress().ToString())
                    .Where(a => a.Length > 0)
                    .OrderBy(a => a, StringComparer.Ordinal));
            }
            catch (Exception) { }
            string seed = Environment.MachineName + "|" + Environment.ProcessorCount + "|" + Environment.OSVersion.VersionString + "|" + macs;
            using (var sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(seed));
                return string.Join("-", Enumerable.Range(0, 4).Select(i => BitConverter.ToString(h, i * 2, 2).Replace("-", "")));
            }
        }

        private static VerificationResult Refused() => new VerificationResult { IsValid = false, Message = Unreachable };
    }
}
