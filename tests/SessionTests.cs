/*
 * Checks session handling through Connect. Version queries return -1 before a session exists.
 * After a good login they return the strings the host was built with. A refused login records
 * InvalidLogin in Ex_Local and leaves the library without a session.
 */
using Xunit;

namespace VCB_COM_4_0.Tests
{
    public class SessionTests
    {
        [Fact]
        public void Connect_opens_a_session_and_the_versions_come_from_the_host()
        {
            // False skips Lab's own Connect, so the calls below run with no session.
            using (Lab lab = new Lab(false))
            {
                string version;
                Assert.Equal(-1, lab.Com.GetVIVersion(out version));
                Assert.Equal(-1, lab.Com.GetESXServerVersion(out version));

                Assert.Equal(0, lab.Com.Connect(lab.Host.Url, "root", "secret"));
                Assert.Equal(0, lab.Com.GetVIVersion(out version));
                // These strings match the two passed to the VimHost constructor in Lab.
                Assert.Equal("7.0.3.0", version);
                Assert.Equal(0, lab.Com.GetESXServerVersion(out version));
                Assert.Equal("7.0.3", version);
            }
        }

        [Fact]
        public void Connect_with_refused_credentials_opens_no_session()
        {
            using (Lab lab = new Lab(false))
            {
                string version;
                Assert.Equal(-1, lab.Com.Connect(lab.Host.Url, "root", "wrong"));
                Assert.Contains("InvalidLogin", lab.Com.Ex_Local.Message);
                // VimService records the session only after host.Login returns, so a refused login
                // leaves version queries failing.
                Assert.Equal(-1, lab.Com.GetVIVersion(out version));
            }
        }
    }
}
