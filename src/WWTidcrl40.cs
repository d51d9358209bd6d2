/*
 * Runs an IDCRL sign-in in steps behind a COM-visible serviced component. init stores the
 * credentials, service name, policy, environment and extra parameters in fields. startLogin reads
 * those fields to build a fresh ManagedIDCRL instance, an identity handle and a callback, then
 * starts the logon. The callback sets _continue, which canContinue reports, so a caller polls it
 * before calling finishLogin. On success, finishLogin copies tokens, web-auth hashes and identity
 * properties into loggedInfo, which getProperty and getProperties expose.
 */
using System;
using System.EnterpriseServices;
using System.Runtime.InteropServices;
using Microsoft.LiveID.IDCRL;
using System.Collections.Generic;

namespace WWTidcrl40
{
    [ComVisible(true)]
    [Transaction(TransactionOption.RequiresNew)]
    public class WWTIDCRL40 : System.EnterpriseServices.ServicedComponent
    {
        /// <summary>
        /// Handle written by CreateIdentityHandle in startLogin and passed to every later IDCRL
        /// call, including those in finishLogin; it stays 0 until startLogin reaches that call.
        /// </summary>
        private int identity;
        /// <summary>
        /// Written only by setContinueFlag and reset to false at the start of each startLogin, so a
        /// flag left over from an earlier attempt cannot make canContinue report true.
        /// </summary>
        private bool _continue = false;
        private ManagedIDCRL idcrl = null;

        /// <summary>
        /// Results of finishLogin, keyed by name. Keys are overwritten but never removed, so values
        /// from an earlier login remain until a later one replaces them.
        /// </summary>
        private Dictionary<string, string> loggedInfo = null;

        private string username = null;
        private string password = null;

        private string serviceName = null;
        private string servicePolicy = null;

        private string env = null;
        private string guidgen = null;
        private string addparams = null;


        public WWTIDCRL40()
        {
            identity = 0;
            idcrl = new ManagedIDCRL();
            loggedInfo = new Dictionary<string, string>();
            // Default GUID string that startLogin parses; it is kept unless the seven-argument
            // init receives a non-null value.
            guidgen = "{00000000-0000-0000-0000-000000000000}";
        }

        /// <summary>
        /// Callback registered through SetIdentityCallback. It sets _continue whatever bCanContinue
        /// holds and always returns 0.
        /// </summary>
        private uint setContinueFlag(
            IntPtr hIdentity,
            IntPtr pvVoid,
            bool bCanContinue
            )
        {
            _continue = true;

            return 0;
        }

        public void init(
              string username,
              string password,
              string serviceName,
              string servicePolicy,
              string env,
              string addparams
              ) 
        {
            // Passing null for guidgen makes the other overload keep the GUID string set in the
            // constructor.
            this.init(
                username,
                password,
                serviceName,
                servicePolicy,
                env,
                addparams,
                null
            );
        }

        public void init(
              string username,
              string password,
              string serviceName,
              string servicePolicy,
              string env,
              string addparams,
              string guidgen
              )
        {
            this.env = env;
            this.username = username;
            this.password = password;
            this.addparams = addparams;
            this.serviceName = serviceName;
            this.servicePolicy = servicePolicy;
            // For example, a null guidgen leaves the constructor's string in place, while "{...}"
            // text replaces it; startLogin parses it later.
            this.guidgen = guidgen ?? this.guidgen;
        }

        public bool startLogin()
        {
            // A null or empty username or password makes the method return false before any IDCRL
            // object is created.
            if (String.IsNullOrEmpty(username) || String.IsNullOrEmpty(password))
            {
                return false;
            }

            try
            {
                _continue = false;

                ManagedIDCRL.Initialize_Options[] options = new ManagedIDCRL.Initialize_Options[1];
                options[0] = new ManagedIDCRL.Initialize_Options();
                options[0].optionType = ManagedIDCRL.IDCRL_OPTION_ID.IDCRL_OPTION_ENVIRONMENT;
                options[0].proxyUserInfo = env;

                // Each call replaces the instance created in the constructor or by an earlier
                // startLogin, so finishLogin works against the most recent logon.
                idcrl = new ManagedIDCRL();
                // The Guid constructor throws FormatException on text that is not a GUID. That
                // exception is not an IDCRLException, so the catch below does not handle it.
                Guid guid = new Guid(guidgen);
                idcrl.InitializeEx(ref guid, 1, 0, options);
                idcrl.CreateIdentityHandle(username, 0xFF, out identity);
                idcrl.SetCredential(this.identity, "ps:password", this.password);
                idcrl.SetIdentityCallback(this.identity, new ManagedIDCRL.CallBackDelegateWithData(this.setContinueFlag), IntPtr.Zero);

                ManagedIDCRL.RSTParams[] rst_params = new ManagedIDCRL.RSTParams[1];
                rst_params[0] = new ManagedIDCRL.RSTParams();
                // cbSize carries the marshaled size of the structure, so the native side can check
                // which layout it has received.
                rst_params[0].cbSize = (uint)Marshal.SizeOf(typeof(ManagedIDCRL.RSTParams));
                rst_params[0].serviceName = this.serviceName;
                rst_params[0].servicePolicy = this.servicePolicy;
                rst_params[0].tokenFlags = 0;
                rst_params[0].tokenParams = 0;

                // A return of true only means the logon was started without an exception;
                // finishLogin decides whether it succeeded.
                idcrl.LogonIdentityExWithUI(identity, null, 0, 1, null, rst_params, 1);

                return true;
            }
            catch (IDCRLException e)
            {
                // This single IDCRL error code is reported as false. Any other code is rethrown as
                // a plain Exception whose message holds the numeric code.
                if ((uint)e.ErrorCode == 0x80048862)
                    return false;
                else
                    throw new System.Exception("Error code (IDCRL): " + e.ErrorCode.ToString());
            }
        }

        public bool canContinue()
        {
            return _continue;
        }

        public bool finishLogin()
        {
            try
            {
                ManagedIDCRL.IDCRL_STATUS_CURRENT currentStatus;
                idcrl.GetAuthenticationStatus(identity, this.serviceName, 1, out currentStatus);

                // Check if everything went OK or if we need UI                
                int requestStatus = currentStatus.hrRequestStatus;
                // Both this status and any other nonzero status return false; only a status of 0
                // goes on to collect tokens.
                if ((uint)requestStatus == 0x80048821)
                {
                    return false;
                }
                else if (requestStatus != 0)
                {
                    // error
                    return false;
                }
                else
                {
                    ManagedIDCRL.AuthState authState;
                    // The token and session key from this call are stored below under AuthState
                    // keys.
                    idcrl.AuthIdentityToService(identity, this.serviceName, this.servicePolicy, 0x10000, out authState);

                    ManagedIDCRL.SHA1 sha1;

                    idcrl.GetWebAuthUrlEx(identity, ManagedIDCRL.WebAuthOptions.IDCRL_WEBAUTH_PERSISTENT, null, this.servicePolicy, addparams, out sha1);

                    loggedInfo["AuthStateToken"] = authState.Token;
                    loggedInfo["AuthStateSessionKey"] = authState.SessionKey;
                    loggedInfo["SHA1Url"] = sha1.Sha1Url;
                    loggedInfo["SHA1PostData"] = sha1.Sha1PostData;

                    string[] properties = {
                                              "MemberName",
                                              "PUID",
                                              "OneTimeCredential",
                                              "CID",
                                              "MainBrandID",
                                              "BrandIDList",
                                              "IsWinLiveUser",
                                              "EID",
                                              "LinkId",
                                              "LinkVer",
                                              "LinkedIds",
                                              "IsDomainUser"
                                          };

                    // Each property value is stored under its own name, so getProperty("PUID")
                    // returns the value read here.
                    foreach (string currentProperty in properties)
                    {
                        string property;
                        idcrl.GetIdentityPropertyByName(identity, currentProperty, out property);
                        loggedInfo[currentProperty] = property;
                    }

                    return true;
                }

            }
            catch (IDCRLException e)
            {
                if ((uint)e.ErrorCode == 0x80048862)
                    return false;
                else
                    throw new System.Exception("Error code (IDCRL): " + e.ErrorCode.ToString());
            }
        }

        public string getProperty(string key)
        {
            // Returns null both for a missing key and for a key whose stored value is null, so
            // callers cannot tell the two apart.
            if (loggedInfo.ContainsKey(key))
            {
                return loggedInfo[key];
            }
            else
            {
                return null;
            }
        }

        public Dictionary<string, string> getProperties()
        {
            // Returns the same dictionary instance the component fills, so a caller sees later
            // finishLogin updates, and any change the caller makes is visible to getProperty.
            return loggedInfo;
        }

    }
}
