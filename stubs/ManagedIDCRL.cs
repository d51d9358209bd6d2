// Stand-in for the Microsoft.LiveID.IDCRL sign-in client library, which no registry serves.
// It holds only what WWTIDCRL40 calls. Accounts are read from accounts.txt in the program's folder
// (one "name password" a line); tokens and keys are computed for each sign-in on this machine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Microsoft.LiveID.IDCRL
{
    public class IDCRLException : ExternalException
    {
        public IDCRLException(uint errorCode)
            : base("IDCRL error 0x" + errorCode.ToString("X8"), unchecked((int)errorCode))
        {
        }
    }

    public class ManagedIDCRL
    {
        public enum IDCRL_OPTION_ID
        {
            IDCRL_OPTION_ENVIRONMENT
        }

        public enum WebAuthOptions
        {
            IDCRL_WEBAUTH_PERSISTENT
        }

        public class Initialize_Options
        {
            public IDCRL_OPTION_ID optionType;
            public string proxyUserInfo;
        }

        public struct RSTParams
        {
            public uint cbSize;
            public string serviceName;
            public string servicePolicy;
            public uint tokenFlags;
            public uint tokenParams;
        }

        public struct IDCRL_STATUS_CURRENT
        {
            public int hrRequestStatus;
        }

        public class AuthState
        {
            public string Token;
            public string SessionKey;
        }

        public class SHA1
        {
            public string Sha1Url;
            public string Sha1PostData;
        }

        public delegate uint CallBackDelegateWithData(IntPtr hIdentity, IntPtr pvVoid, bool bCanContinue);

        private class Identity
        {
            public string memberName;
            public string password;
            public CallBackDelegateWithData callback;
            public IntPtr callbackData;
            public int? requestStatus;
            public string signIn;
            public string token;
        }

        // Handles belong to the ManagedIDCRL object that created them.
        private readonly Dictionary<int, Identity> identities = new Dictionary<int, Identity>();
        private int lastHandle = 0;

        public void InitializeEx(ref Guid appId, int version, uint flags, Initialize_Options[] options)
        {
        }

        public void CreateIdentityHandle(string memberName, uint flags, out int identity)
        {
            identity = ++lastHandle;
            identities[identity] = new Identity { memberName = memberName };
        }

        public void SetCredential(int identity, string credentialType, string credential)
        {
            identities[identity].password = credential;
        }

        public void SetIdentityCallback(int identity, CallBackDelegateWithData callback, IntPtr callbackData)
        {
            Identity found = identities[identity];
            found.callback = callback;
            found.callbackData = callbackData;
        }

        public void LogonIdentityExWithUI(int identity, string authPolicy, uint logonFlags, uint uiFlags, string uiParameters, RSTParams[] rstParams, uint rstParamCount)
        {
            Identity found = identities[identity];
            for (int i = 0; i < rstParamCount; i++)
            {
                if (String.IsNullOrEmpty(rstParams[i].serviceName))
                {
                    throw new IDCRLException(0x80070057);
                }
            }

            string account = found.memberName + " " + found.password;
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "accounts.txt");
            bool matches = Array.IndexOf(File.ReadAllLines(path), account) >= 0;
            found.requestStatus = matches ? 0 : unchecked((int)0x80048821);
            found.signIn = Guid.NewGuid().ToString("N");

            if (found.callback != null)
            {
                found.callback(new IntPtr(identity), found.callbackData, true);
            }
        }

        public void GetAuthenticationStatus(int identity, string serviceName, uint version, out IDCRL_STATUS_CURRENT status)
        {
            status = new IDCRL_STATUS_CURRENT();
            status.hrRequestStatus = LoggedOn(identity).requestStatus.Value;
        }

        public void AuthIdentityToService(int identity, string serviceName, string servicePolicy, uint flags, out AuthState authState)
        {
            Identity found = LoggedOn(identity);
            found.token = Hash(found.memberName + "|" + serviceName + "|" + servicePolicy + "|" + found.signIn);
            authState = new AuthState();
            authState.Token = found.token;
            authState.SessionKey = Hash("key|" + found.token);
        }

        public void GetWebAuthUrlEx(int identity, WebAuthOptions webAuthFlags, string targetServiceName, string servicePolicy, string additionalPostParams, out SHA1 sha1)
        {
            Identity found = LoggedOn(identity);
            sha1 = new SHA1();
            sha1.Sha1Url = "http://localhost/sha1auth?policy=" + Uri.EscapeDataString(servicePolicy ?? "");
            sha1.Sha1PostData = "token=" + found.token + additionalPostParams;
        }

        public void GetIdentityPropertyByName(int identity, string propertyName, out string property)
        {
            Identity found = LoggedOn(identity);
            property = propertyName == "MemberName" ? found.memberName
                : propertyName == "PUID" ? Hash("puid|" + found.memberName).Substring(0, 16).ToUpperInvariant()
                : propertyName == "CID" ? Hash("cid|" + found.memberName).Substring(0, 16)
                : null;
        }

        private Identity LoggedOn(int identity)
        {
            Identity found;
            if (!identities.TryGetValue(identity, out found) || found.requestStatus == null)
            {
                throw new IDCRLException(0x80048862);
            }
            return found;
        }

        private static string Hash(string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
