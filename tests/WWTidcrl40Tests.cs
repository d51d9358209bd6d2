/*
 * Checks the WWTIDCRL40 sign-in sequence against the stub library: a full init, startLogin,
 * canContinue and finishLogin run, the cases that return false, and the cases that throw. The
 * successful runs need accounts.txt to list alice@localhost with alice-password.
 */
using System;
using Xunit;

namespace WWTidcrl40.Tests
{
    public class WWTIDCRL40Tests
    {
        private const string Service = "service.localhost";
        private const string Policy = "MBI_SSL";

        private static WWTIDCRL40 Start(string username, string password, string service)
        {
            WWTIDCRL40 component = new WWTIDCRL40();
            // The fixed "&extra=1" is checked later as the end of SHA1PostData.
            component.init(username, password, service, Policy, "Production", "&extra=1");
            return component;
        }

        [Fact]
        public void SignInCollectsValuesByName()
        {
            WWTIDCRL40 component = Start("alice@localhost", "alice-password", Service);

            Assert.True(component.startLogin());
            // No polling here: the test expects canContinue to be true as soon as startLogin
            // returns.
            Assert.True(component.canContinue());
            Assert.True(component.finishLogin());

            Assert.Equal("alice@localhost", component.getProperty("MemberName"));
            Assert.False(String.IsNullOrEmpty(component.getProperty("AuthStateToken")));
            Assert.Contains(Policy, component.getProperty("SHA1Url"));
            Assert.EndsWith("&extra=1", component.getProperty("SHA1PostData"));
            // A successful sign-in is expected to collect exactly sixteen values.
            Assert.Equal(16, component.getProperties().Count);
        }

        [Fact]
        public void RefusalsGiveFalse()
        {
            // An empty name, a null password, or finishLogin on an object never given init must
            // return false rather than throw.
            Assert.False(Start("", "alice-password", Service).startLogin());
            Assert.False(Start("alice@localhost", null, Service).startLogin());
            Assert.False(new WWTIDCRL40().finishLogin());

            WWTIDCRL40 wrongPassword = Start("alice@localhost", "bob-password", Service);
            // A wrong password is not reported at start; only finishLogin returns false, and
            // afterwards no MemberName is available.
            Assert.True(wrongPassword.startLogin());
            Assert.False(wrongPassword.finishLogin());
            Assert.Null(wrongPassword.getProperty("MemberName"));
        }

        [Fact]
        public void ErrorsAreThrown()
        {
            // An empty service makes the stub throw with code 0x80070057; the test expects an
            // exception of exactly type Exception whose message holds that code as a signed
            // decimal number.
            Exception error = Assert.Throws<Exception>(() => Start("alice@localhost", "alice-password", "").startLogin());
            Assert.Contains(unchecked((int)0x80070057).ToString(), error.Message);

            WWTIDCRL40 component = new WWTIDCRL40();
            component.init("alice@localhost", "alice-password", Service, Policy, "Production", "", "not-a-guid");
            // init must accept a GUID that does not parse, and startLogin must then throw
            // FormatException.
            Assert.Throws<FormatException>(() => component.startLogin());
        }
    }
}
