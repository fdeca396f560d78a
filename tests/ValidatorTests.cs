/*
 * Table-driven tests for the shared Validator's rules: port range, absolute folder paths, Windows
 * account forms, IP addresses, SQL Server instance names, the sa password policy, the
 * password-change preset and checkbox values. The message-building checks append one
 * newline-terminated line per broken rule to a StringBuilder and return false if any rule failed.
 */
using System.Text;
using Cyvavo.InstallerCustomAction.Helpers;
using Xunit;

namespace Cyvavo.InstallerCustomAction.Tests
{
    public class ValidatorTests
    {
        /// <summary>
        /// One shared instance serves all cases, as the Validator exposes it.
        /// </summary>
        private static readonly Validator validator = Validator.Instance;

        /// <summary>
        /// "+80" is rejected, so a sign is not allowed even though int.Parse would accept it; 0 and
        /// 65536 fall outside 1 to 65535.
        /// </summary>
        [Theory]
        [InlineData("1", true)]
        [InlineData("65535", true)]
        [InlineData("0", false)]
        [InlineData("65536", false)]
        [InlineData("+80", false)]
        [InlineData("", false)]
        public void PortIsAWholeNumberInTheTcpRange(string port, bool isValid)
        {
            Assert.Equal(isValid, validator.IsValidPort(port));
        }

        /// <summary>
        /// A drive letter followed by a slash of either kind, or a UNC server with a share, passes.
        /// "C:Cyvavo" has no slash after the drive; a later ':' or a tab character is rejected.
        /// </summary>
        [Theory]
        [InlineData(@"d:\Program Files\Cyvavo\", true)]
        [InlineData(@"\\server\share", true)]
        [InlineData(@"C:/Program Files/Cyvavo", true)]
        [InlineData(@"\\fs01/cyvavo", true)]
        [InlineData(@"\\server", false)]
        [InlineData(@"C:Cyvavo", false)]
        [InlineData(@"Cyvavo\logs", false)]
        [InlineData(@"C:\a:b", false)]
        [InlineData("C:\\a\tb", false)]
        [InlineData(" ", false)]
        public void FolderPathIsAnAbsoluteWindowsPath(string path, bool isValid)
        {
            Assert.Equal(isValid, validator.IsValidFolderPath(path));
        }

        /// <summary>
        /// Accepted forms are a bare name, domain\name, .\name and user@domain; an empty part on
        /// either side of '\' or '@', a forbidden character, or only dots is rejected.
        /// </summary>
        [Theory]
        [InlineData("user", true)]
        [InlineData(@"CORP\svc-app", true)]
        [InlineData(@".\user", true)]
        [InlineData(@"NT AUTHORITY\NETWORK SERVICE", true)]
        [InlineData("svc.app@corp.example", true)]
        [InlineData("", false)]
        [InlineData(@"\user", false)]
        [InlineData(@"CORP\", false)]
        [InlineData(@"CO:RP\user", false)]
        [InlineData(@"CORP\us/er", false)]
        [InlineData("user@", false)]
        [InlineData("...", false)]
        public void WindowsUserNameTakesTheServiceAccountForms(string userName, bool isValid)
        {
            Assert.Equal(isValid, validator.IsValidWindowsUserName(userName));
        }

        [Theory]
        [InlineData("10.0.0.5", true)]
        [InlineData("fe80::1", true)]
        [InlineData("10.1", false)]
        [InlineData("server01", false)]
        [InlineData("", false)]
        public void AllowedAddressIsAnIpAddress(string address, bool isValid)
        {
            Assert.Equal(isValid, validator.IsValidAllowedAddress(address));
        }

        [Theory]
        [InlineData("Sql$Express_2", null)]
        [InlineData("", "musí být vyplněn")]
        [InlineData("CYVAVO_INSTANCE_17", "nejvýše 16 znaků")]
        [InlineData("_CYVAVO", "musí začínat písmenem")]
        [InlineData("CYVAVO-1", "jen písmena, číslice, znak $ a podtržítko")]
        [InlineData("CYVAVO_", "nesmí končit podtržítkem")]
        [InlineData("MyDefault", "slovo Default")]
        [InlineData("select", "vyhrazeným slovem")]
        public void SqlInstanceNameFollowsSqlServerRules(string instanceName, string message)
        {
            StringBuilder messages = new StringBuilder();

            Assert.Equal(message == null, validator.IsValidSqlInstanceName(instanceName, messages));
            // Counting '\n' characters gives the number of messages, since each ends with a line
            // break: exactly one for a failing name, none for a valid one.
            Assert.Equal(message == null ? 0 : 1, messages.ToString().Split('\n').Length - 1);
            Assert.Contains(message ?? "", messages.ToString());
        }

        [Theory]
        [InlineData("heslo-123", null)]
        [InlineData("", "musí být vyplněno")]
        [InlineData("Hes-1", "8 až 128 znaků")]
        [InlineData("heslo123", "alespoň ze tří skupin")]
        public void SaPasswordFollowsThePasswordPolicy(string password, string message)
        {
            StringBuilder messages = new StringBuilder();

            // Each failing password breaks exactly one rule and adds one line.
            Assert.Equal(message == null, validator.IsValidSaPassword(password, messages));
            Assert.Equal(message == null ? 0 : 1, messages.ToString().Split('\n').Length - 1);
            Assert.Contains(message ?? "", messages.ToString());
        }

        [Fact]
        public void SaPasswordReportsEveryBrokenRule()
        {
            // The builder starts with one line, so 3 means "abc" added two: too short, and too few
            // character groups.
            StringBuilder messages = new StringBuilder("earlier\n");

            Assert.False(validator.IsValidSaPassword("abc", messages));
            Assert.Equal(3, messages.ToString().Split('\n').Length - 1);
        }

        /// <summary>
        /// Only presets up to 2 pass; 3 and -1 are rejected.
        /// </summary>
        [Theory]
        [InlineData("2", true)]
        [InlineData("3", false)]
        [InlineData("-1", false)]
        public void UserPasswordChoiceIsAPreset(string choice, bool isValid)
        {
            Assert.Equal(isValid, validator.IsValidUserPasswordChoice(choice));
        }

        /// <summary>
        /// Only the texts "0" and "1" pass; empty and "true" are rejected.
        /// </summary>
        [Theory]
        [InlineData("1", true)]
        [InlineData("0", true)]
        [InlineData("", false)]
        [InlineData("true", false)]
        public void CheckboxIsZeroOrOne(string value, bool isValid)
        {
            Assert.Equal(isValid, validator.IsValidCheckbox(value));
        }
    }
}
